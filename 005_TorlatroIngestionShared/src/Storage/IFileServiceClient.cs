namespace Torlatro.Ingestion.Shared.Storage;
/// <summary>
/// This interface is used to communicate with the Torlatro File Service.
/// </summary>
public interface IFileServiceClient
{
    /// <summary>
    /// Uploads a file to the platform File Service.
    /// </summary>
    /// <param name="name">Target file name in the File Service.</param>
    /// <param name="container">File Service container (bucket) name.</param>
    /// <param name="fileName">Client-side file name used for the multipart form-data filename parameter.</param>
    /// <param name="contentType">
    /// MIME type of the uploaded content (for example
    /// <c>application/octet-stream</c>).
    /// </param>
    /// <param name="stream">
    /// Content stream to upload. The caller retains ownership of the stream and is
    /// responsible for disposing it.
    /// </param>
    /// <param name="ct">Optional cancellation token.</param>
    public Task UploadAsync(string name, string container, string fileName, string contentType,
        Stream stream, CancellationToken ct = default);

    /// <summary>
    /// Downloads a file from the platform File Service container into the
    /// caller-supplied destination stream.
    /// </summary>
    /// <param name="name">File name to download.</param>
    /// <param name="container">File Service container (bucket) name.</param>
    /// <param name="destination">
    /// Stream that receives the downloaded bytes. The caller retains ownership of
    /// the stream and is responsible for disposing it.
    /// </param>
    /// <param name="ct">Optional cancellation token.</param>
    public Task DownloadToAsync(string name, string container, Stream destination,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes a file from the platform File Service container.
    /// </summary>
    /// <param name="name">File name to delete.</param>
    /// <param name="container">File Service container (bucket) name.</param>
    /// <param name="ct">Optional cancellation token.</param>
    public Task DeleteAsync(string name, string container, CancellationToken ct = default);

    /// <summary>
    /// Calls the File Service health endpoint. Returns true when the service is healthy.
    /// </summary>
    public Task<bool> HealthCheck(CancellationToken ct);
}
