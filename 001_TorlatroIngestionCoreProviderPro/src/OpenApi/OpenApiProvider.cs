/*
 * Connects the ingestion pipeline to one OpenAPI document at a configured URL. TestConnection
 * checks that the URL passes SsrfGuard and answers an HTTP request. FetchDataFromApis checks the
 * URL again and downloads the document as a string. It then hands the string to an
 * OpenApiProcessor, which writes output under an "out" subfolder of the working folder and returns
 * message-type and file-path pairs. Both methods create a named client from the factory on every
 * call and dispose it before returning.
 */
#region

using System.Net;
using System.Net.Http.Headers;

using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;
using Torlatro.Ingestion.Shared.Logging;

using Microsoft.Extensions.Logging;

#endregion

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

/// <summary>
/// APIs data source
/// </summary>
public sealed class OpenApiProvider(
    ILoggerFactory loggerFactory,
    OpenApiConnectionOptions connectionOptions,
    OpenApiProviderSettings settings,
    System.Net.Http.IHttpClientFactory httpClientFactory,
    IIngestionLogger ingestionLogger) : IJsonLiteProvider
{
    public const string Key = "core_openapi";
    public const string HttpClientKey = "openapi_client";

    public const string Version = "1.0.0";

    /// <summary>
    /// The logger factory
    /// </summary>
    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    private readonly OpenApiConnectionOptions _connectionOptions = connectionOptions;
    private readonly OpenApiProviderSettings _settings = settings;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly IIngestionLogger _ingestionLogger = ingestionLogger;

    /// <summary>
    /// Tests the connection of the API url.
    /// </summary>
    /// <exception cref="Exception">
    /// Failed to access schema at the configured url.
    /// </exception>
    public async Task TestConnection(CancellationToken ct)
    {
        // Validation runs before the try block, so its failures reach the caller without being
        // wrapped.
        await SsrfGuard.ValidateAsync(_connectionOptions.Url, ct);

        using var httpClient = _httpClientFactory.CreateClient(HttpClientKey);
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Head, _connectionOptions.Url);
            // ResponseHeadersRead lets the call return once the headers arrive, so the body is not
            // buffered for a check that reads only the status.
            var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

            // Fallback for end points that do not respond to HEAD
            if (response.StatusCode is HttpStatusCode.MethodNotAllowed
                                    or HttpStatusCode.Unauthorized
                                    or HttpStatusCode.Forbidden)
            {
                response = await httpClient.GetAsync(_connectionOptions.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            }

            if (!response.IsSuccessStatusCode)
            {
                // This is thrown inside the try block, so the catch below wraps it again; callers
                // see the message naming the URL, with this status message as the inner exception.
                throw new Exception($"Failed to fetch schema. Server responded with status code {response.StatusCode}.");
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to access schema at '{_connectionOptions.Url}'.", ex);
        }
    }

    /// <summary>
    /// Unlike TestConnection, this takes no cancellation token, and any download or processing
    /// exception passes up unchanged; the finally block only disposes the client.
    /// </summary>
    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        await SsrfGuard.ValidateAsync(_connectionOptions.Url);
        var httpClient = _httpClientFactory.CreateClient(HttpClientKey);
        try
        {
            var response = await httpClient.GetStringAsync(_connectionOptions.Url);

            // The processor writes into workingFolder/out; CreateDirectory leaves an existing
            // folder as it is.
            var outputPath = Path.Combine(workingFolder, "out");
            Directory.CreateDirectory(outputPath);

            var processor = new OpenApiProcessor(_loggerFactory.CreateLogger<OpenApiProcessor>(), outputPath, _ingestionLogger);
            return await processor.Process(response);
        }
        finally
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Gets the batch size.
    /// </summary>
    /// <value>The batch size.</value>
    public int BatchSize => 500;
}
