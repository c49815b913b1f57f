/*
 * Wraps an HTTP file service that stores files by container and name: upload, streamed download,
 * delete, and a health probe. Each call builds a relative path with GetPath, so the injected
 * HttpClient must have a BaseAddress for the request to resolve. Upload and download failures are
 * rethrown as ApplicationException with the container and name in the message. A download that
 * exceeds the decompression limit is the one exception left unwrapped. Delete and the health check
 * never throw their caught errors; they log a warning instead.
 */
using System.Net;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Storage;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.ExternalClient;

public sealed class FileServiceClient : IFileServiceClient
{
    private readonly ILogger<FileServiceClient> _logger;
    private readonly HttpClient _httpClient;

    public FileServiceClient(ILogger<FileServiceClient> logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    public async Task UploadAsync(string name, string container, string fileName, string contentType, Stream stream,
        CancellationToken ct = default)
    {
        try
        {
            var fileContent = new StreamContent(stream);
            // The part's own Content-Type carries the file's type; the multipart envelope sets its
            // own boundary content type.
            fileContent.Headers.Add("Content-Type", contentType);

            using var content = new MultipartFormDataContent();
            // The form field is named "file", and fileName becomes the part's filename.
            content.Add(fileContent, "file", fileName);

            // Disposing content at the end of the method also disposes fileContent, because the
            // multipart container owns its parts.
            using var response = await _httpClient.PutAsync(GetPath(name, container), content, ct);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            throw new ApplicationException(
                $"Cannot upload file [Container: {container} - Name: {name}] to FileService: {ex.Message}", ex);
        }
    }


    public async Task DownloadToAsync(string name, string container, Stream destination,
        CancellationToken ct = default)
    {
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // into destination instead of being buffered in memory first.
            using var response = await _httpClient.GetAsync(GetPath(name, container),
                HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await source.CopyToAsync(destination, ct);
        }
        catch (DecompressionLimitExceededException)
        {
            // Rethrown unchanged so callers can tell a size-limit breach apart from the generic
            // ApplicationException wrapping.
            throw;
        }
        catch (Exception ex)
        {
            throw new ApplicationException(
                $"Cannot get file [Container: {container} - Name: {name}] from FileService: {ex.Message}", ex);
        }
    }

    public async Task DeleteAsync(string name, string container, CancellationToken ct = default)
    {
        try
        {
            using var response = await _httpClient.DeleteAsync(GetPath(name, container), ct);
            // A 404 counts as success because the file is already gone; any other failure status
            // is only logged, so deletion is best-effort.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Failed to delete file [Container: {Container} - Name: {Name}] from FileService: {StatusCode}", container, name,
                    response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // All exceptions are swallowed here, cancellation included, so DeleteAsync completes
            // normally even when the service is unreachable.
            _logger.LogWarning(ex, "Failed to delete file [Container: {Container} - Name: {Name}] from FileService", container, name);
        }
    }

    public async Task<bool> HealthCheck(CancellationToken ct)
    {
        try
        {
            // Any successful status means healthy, and a thrown error maps to false.
            return (await _httpClient.GetAsync("api/health/check", ct)).IsSuccessStatusCode;
        }
        catch (Exception)
        {
            _logger.LogWarning("File Service health check failed");
            return false;
        }
    }

    /// <summary>
    /// Values are inserted unchanged, e.g. name "a.csv" and container "raw" give
    /// "api/container/raw/file/a.csv".
    /// </summary>
    private static string GetPath(string name, string container) => $"api/container/{container}/file/{name}";
}
