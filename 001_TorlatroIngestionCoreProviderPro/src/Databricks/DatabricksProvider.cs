using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// Databricks provider. Discovers Unity Catalog metadata via the
/// Databricks REST API and runtime lineage via the SQL
/// <c>query_history</c> system table.
///
/// Generation-2 connection-record provider:
/// <code>
/// {
///   "Hostname": "adb-1234567890123456.7.azuredatabricks.net",
///   "AuthMode": "oauth",                // "pat" | "oauth" | "managed_identity"
///   "WarehouseId": "abc123def456",      // SQL warehouse for query_history pulls
///   "ClientId": "...",                  // for AuthMode=oauth (client_credentials) and =managed_identity (optional, for user-assigned identity)
///   "ClientSecret": "...",              // for AuthMode=oauth
///   "PersonalAccessToken": "dapi..."    // for AuthMode=pat
/// }
/// </code>
///
/// AuthMode=managed_identity: when the ingestion host runs in Azure with a
/// managed identity attached, Databricks accepts the AAD token minted for its
/// first-party resource id. No separate service-principal secret is needed.
/// Set ClientId to pin a user-assigned identity; leave it blank for the
/// system-assigned identity.
/// </summary>
public sealed class DatabricksProvider : IJsonLiteQueryProvider, IProvideOptions
{
    public const string Key = "core_databricks_v2";
    public const string Version = "1.0.0";

    /// <summary>
    /// The literal User-Agent sent with every REST request so that the
    /// traffic is attributed to this product.
    /// </summary>
    internal const string VendorUserAgent = "Torlatro_Torlatro";

    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ITimeService _timeService;
    private readonly DatabricksConnectionOptions _connectionOptions;
    private readonly DatabricksSettings _settings;

    /// <summary>
    /// Unix seconds at which the cached OAuth or managed-identity token expires. Zero forces a
    /// refresh on the next call.
    /// </summary>
    private long _tokenExpiry;
    private string? _cachedOauthToken;
    /// <summary>
    /// Serializes token acquisition so concurrent callers do not each run the exchange.
    /// </summary>
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    // Azure's first-party resource id for Azure Databricks; the managed-identity
    // token's .default scope is this id + "/.default".
    private const string DatabricksAadResourceId = "2ff814a6-3304-4ab8-85cb-cd0e6f879c1d";

    public DatabricksProvider(
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        ITimeService timeService,
        DatabricksConnectionOptions connectionOptions,
        DatabricksSettings settings)
    {
        _loggerFactory = loggerFactory;
        _httpClientFactory = httpClientFactory;
        _timeService = timeService;
        _connectionOptions = connectionOptions;
        _settings = settings;
    }

    private IReadOnlyCollection<QueryRequest> _queries = Array.Empty<QueryRequest>();
    /// <summary>
    /// Only entries with a non-blank Query are used later, keyed case-insensitively by MessageType.
    /// </summary>
    public void SetQueries(IReadOnlyCollection<QueryRequest> queries) => _queries = queries;

    public async Task TestConnection(CancellationToken ct)
    {
        using var client = await CreateAuthenticatedClient(ct);
        var baseUrl = NormalizeBaseUrl(_connectionOptions.Hostname);

        // Smoke-test /api/2.1/unity-catalog/metastore_summary — confirms
        // connectivity AND that the token has UC read access.
        using var resp = await client.GetAsync($"{baseUrl}/api/2.1/unity-catalog/metastore_summary", ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Caps the error body at 400 characters so a large HTML error page does not flood the
            // message.
            if (body.Length > 400) body = body[..400] + "...";
            throw new Exception(
                $"Databricks unreachable: {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : " - " + body));
        }

        // Probe the warehouse to surface auth/IP-ACL/OAuth-scope blockages
        // up-front. A cheap `POST /api/2.0/sql/statements` with `SELECT 1`
        // confirms the token has Statement Execution rights and surfaces
        // the real reason of a rejection.
        await ProbeWarehouse(client, baseUrl, ct);
    }

    /// <summary>
    /// Option dropdown sources (gen2 contract): <c>databricks.catalogs</c>
    /// lists catalogs from Unity Catalog, <c>databricks.schemas</c> lists
    /// schemas scoped to a <c>catalog</c> query parameter.
    /// </summary>
    public IReadOnlyCollection<string> OptionSources => DatabricksOptionSources.All;

    public async Task<IReadOnlyList<ProviderOption>> GetOptions(
        string source,
        System.Collections.Generic.IReadOnlyDictionary<string, string> parameters,
        System.Threading.CancellationToken ct)
    {
        switch (source)
        {
            case "databricks.catalogs":
                // Same authenticated client the connection test uses.
                using (var client = await CreateAuthenticatedClient(ct))
                {
                    return await DatabricksOptionSources.ListCatalogs(
                        client, NormalizeBaseUrl(_connectionOptions.Hostname), ct);
                }

            case "databricks.schemas":
                // A blank catalog is rejected as a bad request rather than listing across every
                // catalog.
                if (!parameters.TryGetValue("catalog", out var catalog) || string.IsNullOrWhiteSpace(catalog))
                    throw new BadRequestException("Parameter 'catalog' is required");
                using (var client = await CreateAuthenticatedClient(ct))
                {
                    return await DatabricksOptionSources.ListSchemas(
                        client, NormalizeBaseUrl(_connectionOptions.Hostname), catalog, ct);
                }

            default:
                throw new NotFoundException($"Unknown option source '{source}'");
        }
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        using var client = await CreateAuthenticatedClient(CancellationToken.None);
        // This client carries no Authorization header, but it shares the configured timeout.
        using var bareClient = _httpClientFactory.CreateClient();    // for OpenLineage path (no Bearer)
        bareClient.Timeout = TimeSpan.FromSeconds(_settings.HttpTimeoutSeconds);

        var processor = new DatabricksProcessor(
            _loggerFactory.CreateLogger<DatabricksProcessor>(),
            outPath, client, bareClient, _timeService)
        {
            AuthTokenProvider = force => GetAuthToken(CancellationToken.None, forceRefresh: force)
        };

        // ToDictionary throws on duplicate MessageType values (ignoring case) among non-blank
        // queries.
        var staticQueries = _queries
            .Where(q => !string.IsNullOrWhiteSpace(q.Query))
            .ToDictionary(q => q.MessageType, q => q, StringComparer.OrdinalIgnoreCase);
        processor.SetPackageQueries(staticQueries);

        return await processor.Process(_connectionOptions, _settings);
    }

    // REST API providers: no SQL batching needed.
    public int BatchSize => 0;

    /// <summary>
    /// Builds a fresh authenticated HttpClient using the configured Bearer
    /// token. Resolves an OAuth access token via the workspace's
    /// client_credentials exchange when AuthMode="oauth", an AAD token when
    /// AuthMode="managed_identity", or uses the literal static token
    /// when AuthMode="pat". Every Databricks REST endpoint accepts a Bearer
    /// header regardless of how the token was minted.
    /// </summary>
    internal async Task<HttpClient> CreateAuthenticatedClient(CancellationToken ct)
    {
        // Fail fast with a clear SSRF error BEFORE any OAuth exchange or API
        // call; without this the operator only sees a confusing connection
        // failure deep in the run.
        await SsrfGuard.ValidateAsync(NormalizeBaseUrl(_connectionOptions.Hostname), ct);

        // Each call returns a new client that the caller must dispose; the Bearer token is fixed
        // at creation, so a long-lived client keeps a possibly expired token.
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(_settings.HttpTimeoutSeconds);
        client.DefaultRequestHeaders.Accept.Add(new("application/json"));
        client.DefaultRequestHeaders.UserAgent.ParseAdd(VendorUserAgent);

        var token = await GetAuthToken(ct);
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>
    /// Resolves a Bearer token for the configured auth mode. For
    /// <c>AuthMode="pat"</c> returns the static personal access token
    /// (no network call). For <c>AuthMode="oauth"</c> performs the
    /// Databricks OAuth-M2M client_credentials exchange and caches
    /// the access token until ~60s before its expiry.
    /// </summary>
    private async Task<string> GetAuthToken(CancellationToken ct, bool forceRefresh = false)
    {
        // PAT mode never touches the cache or the semaphore, and forceRefresh has no effect for
        // it.
        if (string.Equals(_connectionOptions.AuthMode, "pat", StringComparison.OrdinalIgnoreCase))
            return _connectionOptions.PersonalAccessToken
                ?? throw new InvalidOperationException("AuthMode=pat but PersonalAccessToken is null");

        if (forceRefresh)
            _tokenExpiry = 0;

        // Checked once outside the lock for the fast path and again inside it, so waiters that
        // queued behind a refresh reuse its result.
        if (IsCachedTokenFresh())
            return _cachedOauthToken!;

        await _tokenSemaphore.WaitAsync(ct);
        try
        {
            if (IsCachedTokenFresh())
                return _cachedOauthToken!;

            // Managed identity shares the cache and lock with OAuth; its expiry comes from the
            // credential instead of expires_in.
            if (string.Equals(_connectionOptions.AuthMode, "managed_identity", StringComparison.OrdinalIgnoreCase))
                return await AcquireManagedIdentityToken(ct);

            if (!string.Equals(_connectionOptions.AuthMode, "oauth", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Unsupported AuthMode '{_connectionOptions.AuthMode}' — expected 'oauth', 'pat', or 'managed_identity'");

            if (string.IsNullOrEmpty(_connectionOptions.ClientId) ||
                string.IsNullOrEmpty(_connectionOptions.ClientSecret))
                throw new InvalidOperationException(
                    "AuthMode=oauth requires ClientId + ClientSecret");

            // OAuth-M2M exchange against the workspace host's /oidc/v1/token,
            // with a short, bounded per-attempt timeout rather than the
            // client's data timeout.
            using var client = _httpClientFactory.CreateClient();
            // The token exchange deliberately uses the bounded per-attempt timeout rather than
            // HttpTimeoutSeconds.
            client.Timeout = ProviderHttpTimeouts.PerAttempt;

            using var content = new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string,string>("grant_type",    "client_credentials"),
                new System.Collections.Generic.KeyValuePair<string,string>("client_id",     _connectionOptions.ClientId),
                new System.Collections.Generic.KeyValuePair<string,string>("client_secret", _connectionOptions.ClientSecret),
                new System.Collections.Generic.KeyValuePair<string,string>("scope",         "all-apis"),
            });

            using var resp = await client.PostAsync(
                $"{NormalizeBaseUrl(_connectionOptions.Hostname)}/oidc/v1/token", content, ct);
            // A rejected exchange throws here, leaving any earlier cached token and expiry
            // unchanged.
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            _cachedOauthToken = doc.RootElement.GetProperty("access_token").GetString();
            // Without expires_in, one hour is assumed. For example, now=1000 gives an expiry of
            // 4600, and the token is treated as stale from 4540.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var e)
                ? e.GetInt64()
                : 3600;
            _tokenExpiry = _timeService.GetOffsetNow().ToUnixTimeSeconds() + expiresIn;
            return _cachedOauthToken!;
        }
        finally
        {
            _tokenSemaphore.Release();
        }
    }

    /// <summary>
    /// Acquires an AAD access token from the managed identity the ingestion
    /// host runs under, for the audience Azure Databricks requires. Uses the
    /// user-assigned identity named by ClientId when set, otherwise the
    /// system-assigned identity.
    /// </summary>
    private async Task<string> AcquireManagedIdentityToken(CancellationToken ct)
    {
        var credential = string.IsNullOrWhiteSpace(_connectionOptions.ClientId)
            ? new ManagedIdentityCredential(ManagedIdentityId.SystemAssigned)
            : new ManagedIdentityCredential(
                ManagedIdentityId.FromUserAssignedClientId(_connectionOptions.ClientId));

        var context = new TokenRequestContext(new[] { $"{DatabricksAadResourceId}/.default" });
        var result = await credential.GetTokenAsync(context, ct);

        _cachedOauthToken = result.Token;
        _tokenExpiry = result.ExpiresOn.ToUnixTimeSeconds();
        return _cachedOauthToken;
    }

    /// <summary>
    /// Refreshes 60 seconds early so a token does not lapse during an in-flight request.
    /// </summary>
    private bool IsCachedTokenFresh() =>
        _cachedOauthToken is not null &&
        _timeService.GetOffsetNow().ToUnixTimeSeconds() < (_tokenExpiry - 60);

    /// <summary>
    /// One-shot <c>POST /api/2.0/sql/statements</c> against the configured
    /// warehouse, run from TestConnection. Catches the common
    /// "service-principal-not-allowed-on-warehouse" / "IP-ACL-blocked" /
    /// "missing OAuth scope" cases up-front rather than letting them
    /// surface during the discovery run. Any success status confirms the
    /// warehouse is reachable and the token has Statement Execution rights.
    /// </summary>
    private async Task ProbeWarehouse(HttpClient client, string baseUrl, CancellationToken ct)
    {
        var payload = new JObject
        {
            ["warehouse_id"]  = _connectionOptions.WarehouseId,
            ["statement"]     = "SELECT 1",
            ["wait_timeout"]  = "30s",
            ["disposition"]   = "INLINE",
            ["format"]        = "JSON_ARRAY"
        };

        using var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None),
            Encoding.UTF8, "application/json");

        using var resp = await client.PostAsync($"{baseUrl}/api/2.0/sql/statements", content, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The full response body is included, so the rejection reason from the warehouse
            // reaches the operator.
            throw new Exception(
                $"Databricks warehouse '{_connectionOptions.WarehouseId}' probe failed: " +
                $"{(int)resp.StatusCode} {resp.ReasonPhrase} — {body}");
        }
    }

    /// <summary>
    /// Normalizes the hostname to a fully-qualified base URL, prepending
    /// <c>https://</c> if missing. Strips a trailing slash so path
    /// concatenation is unambiguous.
    /// </summary>
    internal static string NormalizeBaseUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        return url;
    }
}
