/*
 * Downloads the Python source of one DAG from the Airflow REST API. When the isV2Api flag is true,
 * FetchV3Async makes a single request to dagSources/{dagId} and returns the "content" field of the
 * JSON reply. Otherwise FetchV2Async first reads dags/{dagId}/details to get a file_token, then
 * requests dagSources/{token} and returns the response body as it is. A non-success status on any
 * request throws from EnsureSuccessStatusCode, and a missing or empty token returns null.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

public sealed class AirflowDagSourceFetcher
{
    private readonly HttpClient _client;
    private readonly string _apiBase;
    private readonly bool _isV2Api;
    private readonly ILogger _logger;

    public AirflowDagSourceFetcher(HttpClient client, string apiBase, bool isV2Api, ILogger logger)
    {
        _client = client;
        // Trims the trailing slash so the relative paths joined below do not produce a double
        // slash.
        _apiBase = apiBase.TrimEnd('/');
        _isV2Api = isV2Api;
        _logger = logger;
    }

    public Task<string?> FetchAsync(string dagId, CancellationToken ct = default) =>
        _isV2Api ? FetchV3Async(dagId, ct) : FetchV2Async(dagId, ct);

    private async Task<string?> FetchV3Async(string dagId, CancellationToken ct)
    {
        var url = $"{_apiBase}/dagSources/{Uri.EscapeDataString(dagId)}";
        using var response = await _client.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        var root = JObject.Parse(json);
        // Returns null when the reply has no "content" field.
        return root["content"]?.ToString();
    }

    private async Task<string?> FetchV2Async(string dagId, CancellationToken ct)
    {
        var detailsUrl = $"{_apiBase}/dags/{Uri.EscapeDataString(dagId)}/details";
        using var detailsResp = await _client.GetAsync(detailsUrl, ct);
        detailsResp.EnsureSuccessStatusCode();

        var json = await detailsResp.Content.ReadAsStringAsync(ct);
        var details = JObject.Parse(json);
        var token = details["file_token"]?.ToString();
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning("No file_token in /dags/{DagId}/details response", dagId);
            return null;
        }

        var sourceUrl = $"{_apiBase}/dagSources/{Uri.EscapeDataString(token)}";
        using var sourceResp = await _client.GetAsync(sourceUrl, ct);
        sourceResp.EnsureSuccessStatusCode();
        return await sourceResp.Content.ReadAsStringAsync(ct);
    }
}
