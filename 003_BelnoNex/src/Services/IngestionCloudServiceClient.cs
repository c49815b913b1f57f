/*
 * Sends the runtime's requests to the ingestion cloud through the injected HttpClient and turns
 * any non-success response into an HttpRequestException that carries the status code and a capped
 * server message. Uploads and failed-run reports take one correlation id from the shared
 * correlation context. They send it both inside the body and as a header. Data source queries and
 * the package address are plain GETs whose bodies are deserialized. The query call also returns
 * the provider version and restart time read from response headers.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Query;
using Newtonsoft.Json;
using BelnoNex.Auth;

namespace BelnoNex.Services;

/// <summary>
/// Calls the ingestion cloud API on behalf of the runtime: uploads, failed-run reports, data source
/// queries and the package address.
/// </summary>
public sealed class IngestionCloudServiceClient : IIngestionCloudServiceClient
{
    /// <summary>Caps the server error text included in an <see cref="HttpRequestException"/>.</summary>
    private const int MaxFailureDetailLength = 500;

    /// <summary>
    /// These paths are relative, so they resolve against the HttpClient's BaseAddress.
    /// </summary>
    private const string UploadPath = "/api/integration-runtime/upload";
    private const string RunFailedPath = "/api/integration-runtime/run-failed";
    private const string PackageSourcePath = "/api/integration-runtime/package-source";
    private readonly HttpClient _httpClient;
    private readonly IIngestionCorrelationContext _correlationContext;

    public IngestionCloudServiceClient(HttpClient httpClient, IIngestionCorrelationContext correlationContext)
    {
        _httpClient = httpClient;
        _correlationContext = correlationContext;
    }

    public async Task UploadDataToIngestionCloud(
        Guid dataSourceGuid,
        string contentType,
        string fileName,
        Func<Stream> openStream,
        bool restart = false,
        DateTimeOffset? restartRequestedAt = null,
        CancellationToken ct = default)
    {
        var correlationId = _correlationContext.GetOrCreate();
        // The first body is built eagerly here; the factory registered below builds an equivalent
        // one on demand.
        using var request = new HttpRequestMessage(HttpMethod.Post, UploadPath)
        {
            Content = CreateUploadContent(
                dataSourceGuid,
                contentType,
                fileName,
                openStream,
                restart,
                restartRequestedAt,
                correlationId),
        };

        // Registering the same construction as a factory lets whatever reads this option get a
        // fresh body with a newly opened stream and the same correlation id, rather than the first
        // body whose stream may already be consumed.
        request.Options.Set(
            AuthenticatedRequestOptions.ContentFactory,
            () => CreateUploadContent(
                dataSourceGuid,
                contentType,
                fileName,
                openStream,
                restart,
                restartRequestedAt,
                correlationId));
        AddCorrelationHeader(request, correlationId);
        // Disposal of the response waits until EnsureSuccess has read any error body.
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccess(response, "Upload to ingestion cloud", ct);
    }

    public async Task ReportRunFailed(
        Guid dataSourceGuid,
        string reason,
        string? logTail = null,
        CancellationToken ct = default)
    {
        var correlationId = _correlationContext.GetOrCreate();
        // A null, empty or whitespace tail goes straight to the plain report. Otherwise any
        // exception from the attempt with the tail, an HTTP error included, leads to a second
        // report without it.
        if (!string.IsNullOrWhiteSpace(logTail))
        {
            // The tail only adds detail; a failure to attach it must never swallow the failure report.
            try
            {
                await SendRunFailed(dataSourceGuid, reason, correlationId, logTail, ct);
                return;
            }
            catch (Exception) { }
        }

        await SendRunFailed(dataSourceGuid, reason, correlationId, null, ct);
    }

    private async Task SendRunFailed(
        Guid dataSourceGuid,
        string reason,
        Guid correlationId,
        string? logTail,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, RunFailedPath);
        if (logTail is null)
        {
            // Without a tail the report is a plain JSON body.
            request.Content = JsonContent.Create(new { DataSourceGuid = dataSourceGuid, Reason = reason, CorrelationId = correlationId });
        }
        else
        {
            var form = new MultipartFormDataContent();
            // With a tail the same fields go, serialized by Newtonsoft, into a multipart part
            // named "input", next to the log part.
            form.Add(new StringContent(JsonConvert.SerializeObject(new { DataSourceGuid = dataSourceGuid, Reason = reason, CorrelationId = correlationId })), "input");
            form.Add(new StringContent(logTail, Encoding.UTF8, "text/plain"), "log", "runtime-tail.log");
            request.Content = form;
        }

        AddCorrelationHeader(request, correlationId);
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccess(response, "Reporting the failed run to the ingestion cloud", ct);
    }

    private static void AddCorrelationHeader(HttpRequestMessage request, Guid correlationId)
    {
        // The "D" format gives the hyphenated 36-character form of the id.
        request.Headers.TryAddWithoutValidation("X-Torlatro-Correlation-Id", correlationId.ToString("D"));
    }

    public async Task<DataSourceQueriesResult> GetDataSourceQueries(Guid dataSourceGuid, CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync($"/api/data-source/{dataSourceGuid}/query", ct);
        await EnsureSuccess(response, "Fetching data source queries from the ingestion cloud", ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        var queries = JsonConvert.DeserializeObject<IReadOnlyCollection<IngestionQueryVm>>(raw);
        // A missing header yields null; when the header repeats, only the first value is used.
        var providerVersion = response.Headers.TryGetValues("X-Torlatro-Provider-Version", out var values)
            ? values.FirstOrDefault()
            : null;
        return new DataSourceQueriesResult(queries, providerVersion, ReadRestartRequestedAt(response));
    }

    public async Task<IntegrationRuntimePackageSource> GetPackageSource(CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync(PackageSourcePath, ct);
        await EnsureSuccess(response, "Fetching the package address from the ingestion cloud", ct);
        // A JSON null body deserializes to null and is reported as an InvalidOperationException,
        // so callers never receive null.
        var packageSource = await response.Content.ReadFromJsonAsync<IntegrationRuntimePackageSource>(ct);
        return packageSource ?? throw new InvalidOperationException("The ingestion cloud returned an empty package address.");
    }

    /// <summary>
    /// Reads the restart-requested timestamp from the response header; null when it is absent or
    /// cannot be parsed.
    /// </summary>
    private static DateTimeOffset? ReadRestartRequestedAt(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("X-Torlatro-Restart-Requested", out var values))
            return null;

        // An unparseable first header value yields null instead of failing the whole query call.
        return DateTimeOffset.TryParse(
            values.FirstOrDefault(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : null;
    }

    private static HttpContent CreateUploadContent(
        Guid dataSourceGuid,
        string contentType,
        string fileName,
        Func<Stream> openStream,
        bool restart,
        DateTimeOffset? restartRequestedAt,
        Guid correlationId)
    {
        // openStream is called on every build, so each body reads from its own stream.
        var streamContent = new StreamContent(openStream());
        streamContent.Headers.Add("Content-Type", contentType);

        var form = new MultipartFormDataContent();
        form.Add(streamContent, "file", fileName);
        form.Add(JsonContent.Create(new
        {
            DataSourceGuid = dataSourceGuid,
            Restart = restart,
            CorrelationId = correlationId,
            RestartRequestedAt = restartRequestedAt?.UtcDateTime.ToString(
                "yyyy-MM-ddTHH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture),
        }), "input");
        return form;
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        var detail = await ReadFailureDetail(response, ct);
        // An empty, whitespace or unreadable body falls back to the reason phrase. The message
        // then reads like "Upload to ingestion cloud failed (503): detail".
        var reason = string.IsNullOrWhiteSpace(detail) ? response.ReasonPhrase : detail;
        // The status code is passed on so callers can inspect StatusCode on the exception.
        throw new HttpRequestException($"{operation} failed ({(int)response.StatusCode}): {reason}", null, response.StatusCode);
    }

    private static async Task<string?> ReadFailureDetail(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = (await response.Content.ReadAsStringAsync(ct)).Trim();
            // A trimmed body longer than the cap keeps its first 500 characters plus an ellipsis.
            // For example, an 800-character body becomes 501 characters.
            return body.Length <= MaxFailureDetailLength ? body : body[..MaxFailureDetailLength] + "…";
        }
        // The reason phrase is the fallback; losing the body is not itself an error.
        catch (Exception e) when (e is HttpRequestException or IOException or ObjectDisposedException)
        {
            // Returning null makes EnsureSuccess use the reason phrase instead.
            return null;
        }
    }
}
