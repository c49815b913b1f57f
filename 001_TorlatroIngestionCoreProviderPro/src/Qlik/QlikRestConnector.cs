using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Reads the Qlik Cloud <c>v1</c> REST API. List endpoints are paged via <c>links.next.href</c> and every page is
/// consolidated into one result.
/// </summary>
public sealed class QlikRestConnector
{
    /// <summary>
    /// Appears only as the literal "v1" path segment in the API base URL; the constant itself is
    /// not read here.
    /// </summary>
    private const string ApiVersion = "1";
    private readonly ILogger _logger;
    private readonly QlikConnectionOptions _connectionOptions;
    private readonly QlikProviderSettings _providerSettings;
    private readonly IProxyHttpClientFactory _httpFactory;
    private readonly string? _outputPath;
    private readonly string _apiUrl;
    private readonly HttpClient? _injectedClient;
    private readonly ProviderIngestionLog _ingestionLog;

    public QlikRestConnector(ILoggerFactory loggerFactory, QlikConnectionOptions connectionOptions, QlikProviderSettings providerSettings, string? outputPath, IIngestionLogger ingestionLogger, HttpClient? httpClient = null, IProxyHttpClientFactory? httpFactory = null)
    {
        _logger = loggerFactory.CreateLogger<QlikRestConnector>();
        _ingestionLog = new ProviderIngestionLog(ingestionLogger, _logger, "Qlik Cloud");
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
        _outputPath = outputPath;
        _httpFactory = httpFactory ?? new ProxyHttpClientFactory(null);
        _apiUrl = "https://" + connectionOptions.Host + "/api/v1";
        // An injected client gets the Bearer and Accept headers added once here, so it must not
        // already carry them and must not be passed to two connectors.
        if (httpClient != null)
            _injectedClient = AddDefaultHeaders(httpClient);
    }

    /// <summary>
    /// The single Qlik REST-client factory: a proxy-aware client with the default headers. A test-injected client is
    /// borrowed and not disposed; a real per-call client (carrying the Bearer auth) is disposed when the lease ends.
    /// </summary>
    private ClientLease GetClient()
    {
        if (_injectedClient == null)
        {
            // A fresh client per call gets the headers again, which is why the lease owns and
            // disposes it.
            var client = AddDefaultHeaders(_httpFactory.GetClient(_connectionOptions.ProxyHost, _connectionOptions.ProxyPort));
            return new ClientLease(client, true);
        }

        return new ClientLease(_injectedClient, false);
    }

    private HttpClient AddDefaultHeaders(HttpClient c)
    {
        c.DefaultRequestHeaders.Add("Authorization", "Bearer " + _connectionOptions.Token);
        c.DefaultRequestHeaders.Add("Accept", "application/json");
        return c;
    }

    /// <summary>
    /// Owns a <see cref="HttpClient"/> for one fetch: a test-injected client is borrowed (not disposed), a real
    /// per-call client is disposed — on success and failure alike.
    /// </summary>
    private readonly struct ClientLease(HttpClient client, bool owned) : IDisposable
    {
        public HttpClient Client { get; } = client;
        public void Dispose()
        {
            if (owned) Client.Dispose();
        }
    }

    public async Task TestConnection()
    {
        using var hc = GetClient();
        // Any authorised GET proves the token works; only the status code matters, the body is
        // read just for the error text.
        using var r = await hc.Client.GetAsync(_apiUrl + "/api-keys");
        var body = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode)
        {
            // A 401 is reported separately as a credentials problem; every other failure carries
            // its status code.
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new Exception("Could not log in to Qlik with provided credentials: " + body);
            throw new Exception($"Could not log in to Qlik - {r.StatusCode}: {body}");
        }
    }

    private async Task<List<T>> GetDataAsync<T>(string endpoint, string args = "")
    {
        using var client = GetClient();
        var http = client.Client;

        var all = new List<T>();
        // Building a Uri normalises the first URL, so every page URL passed to the guard has the
        // same absolute form.
        var requestUrl = new Uri($"{_apiUrl}/{endpoint}?{args}").AbsoluteUri;
        var pagination = new PaginationGuard(endpoint, requestUrl, new Uri(_apiUrl));
        while (true)
        {
            using var response = await http.GetAsync(requestUrl);
            if (!response.IsSuccessStatusCode)
            {
                var message = await response.Content.ReadAsStringAsync();
                throw new Exception($"Error fetching data from '{endpoint}' - {response.StatusCode}: {message}");
            }

            var s = await response.Content.ReadAsStringAsync();
            var json = JToken.Parse(s);
            // A page without a "data" array counts as empty rather than failing, and the guard
            // then sees a count of zero.
            var page = json["data"] is JArray data ? data.ToObject<List<T>>() ?? [] : [];
            all.AddRange(page);

            // The next page is referenced via links.next.href; the pagination guard decides whether to follow it.
            var nextHref = json.SelectToken("links.next.href")?.ToObject<string>();
            string? nextUri = nextHref;
            // A missing or empty next link ends paging through the guard; only a present but
            // unresolvable link is logged as a paging failure.
            if (!string.IsNullOrEmpty(nextHref) && !TryResolveNextPage(requestUrl, nextHref, out nextUri))
                await _ingestionLog.FailPaging(pagination.InvalidNextLinkMessage());

            // The guard decides from the page size and the resolved link whether to stop, and this
            // covers repeated or runaway links.
            var verdict = pagination.Next(page.Count, nextUri);
            if (verdict != PageVerdict.Continue)
            {
                // On a stop, this either throws or returns the pages gathered so far, depending on
                // the verdict.
                await _ingestionLog.ThrowIfStopped(pagination, verdict);
                return all;
            }

            // nextUri is non-null here because Continue is only returned for a link that resolved.
            requestUrl = nextUri!;
        }
    }

    /// <summary>
    /// Resolves a tenant-issued next-page link against the current request URI: an absolute path, a relative path, or a
    /// valid <c>http/https</c> absolute URL alike. Returns <c>false</c> for a link that cannot be resolved or has an
    /// unsupported scheme.
    /// </summary>
    private static bool TryResolveNextPage(string requestUrl, string href, out string? nextUrl)
    {
        // Relative links resolve against the current page URL, so "?page=2" or
        // "/api/v1/spaces?next=x" both become absolute; other schemes such as "ftp" or
        // "javascript" are refused.
        if (Uri.TryCreate(new Uri(requestUrl), href, out var uri) && uri.Scheme is "http" or "https")
        {
            nextUrl = uri.AbsoluteUri;
            return true;
        }

        nextUrl = null;
        return false;
    }

    private async Task<T> GetSingleAsync<T>(string endpoint, string args = "")
    {
        using var client = GetClient();
        var http = client.Client;

        using var response = await http.GetAsync($"{_apiUrl}/{endpoint}?{args}");

        if (!response.IsSuccessStatusCode)
        {
            var message = await response.Content.ReadAsStringAsync();
            throw new Exception($"Error fetching data from '{endpoint}' - {response.StatusCode}: {message}");
        }

        var s = await response.Content.ReadAsStringAsync();
        var json = JToken.Parse(s);
        // The whole response body is mapped to T, unlike list endpoints, where only "data" is
        // used.
        return json.ToObject<T>()!;
    }

    public async Task<List<Space>> GetSpaces()
    {
        return await GetDataAsync<Space>("spaces");
    }

    public async Task<List<DataConnection>> GetDataConnections()
    {
        return await GetDataAsync<DataConnection>("data-connections");
    }

    public async Task<List<Item>> GetAppList()
    {
        return await GetDataAsync<Item>("items", "resourceType=app");
    }

    public async Task<List<Item>> GetDatasetList()
    {
        return await GetDataAsync<Item>("items", "resourceType=dataset");
    }

    public async Task<DataSet> GetDataSet(string datasetId)
    {
        return await GetSingleAsync<DataSet>("data-sets/" + datasetId);
    }
}
