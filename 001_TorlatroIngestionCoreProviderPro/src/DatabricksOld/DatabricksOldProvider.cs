/*
 * Reads Unity Catalog metadata from a Databricks workspace over its REST API and yields it as
 * tagged JSON tokens. FetchProviderSpecific walks catalogs, then schemas. For each schema it
 * attaches tables, views, volumes, functions and models, and it can also collect lineage, either
 * by per-table REST calls or by SQL statements run on a warehouse. Every REST call goes through
 * SendRequest, which handles throttling and a single OAuth retry. Every call reads the shared
 * bearer token, which EnsureValidToken refreshes under a semaphore. Statement results are polled
 * until they finish, then downloaded chunk by chunk from external links into a temporary JSON file
 * that is handed back as a file-backed token instead of an in-memory array.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Utils;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

/// <summary>
/// Reports UseSystemJson as false, and every result it produces is a Newtonsoft JToken. Instances
/// hold per-connection token state, so one instance serves one workspace connection.
/// </summary>
public sealed class DatabricksOldProvider : IJsonQueryProvider
{
    public bool UseSystemJson => false;
    /// <summary>
    /// The same prefix appears in the tags that FetchProviderSpecific attaches to each yielded
    /// token.
    /// </summary>
    public const string Key = "core_databricks";
    public const string Version = "1.0.0";

    private readonly ILogger<DatabricksOldProvider> _logger;
    private readonly DatabricksOldConnectionOptions _connectionOptions;
    private readonly DatabricksOldProviderSettings _providerSettings;
    private readonly IProxyHttpClientFactory _clientFactory;
    private readonly ITimeService _timeService;
    /// <summary>
    /// Caps the total time SendRequest spends sleeping on throttled or failing responses within one
    /// call. The cap is checked before each wait, so with the default 30-second delay the call
    /// waits 20 times (600 s) and throws on the 21st such response.
    /// </summary>
    private readonly TimeSpan _apiMaxRetryTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Ensures only one caller at a time checks or replaces the token in EnsureValidToken. Released
    /// in a finally block and disposed by Dispose.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// Volatile because SendRequest reads it without taking _tokenLock while EnsureValidToken may
    /// be replacing it. It starts as the configured token, which may be empty.
    /// </summary>
    private volatile string? _authToken;
    /// <summary>
    /// Starts at DateTime.MinValue. With OAuth configured and a preset token, the first
    /// EnsureValidToken therefore sees a huge age and fetches a fresh token at once.
    /// </summary>
    private DateTime _tokenAcquiredAt;
    /// <summary>
    /// An OAuth token at least this old is replaced before the next guarded request, e.g. acquired
    /// at minute 0, refreshed at the first check on or after minute 50.
    /// </summary>
    private static readonly TimeSpan TokenRefreshThreshold = TimeSpan.FromMinutes(50);
    /// <summary>
    /// Default seconds between status polls of a running SQL statement, used when
    /// SqlStatementWaitInSeconds is not set.
    /// </summary>
    private const int SqlStatementWaitInSeconds = 10;
    /// <summary>
    /// Default poll budget, used when SqlStatementMaxTries is not set; see the trace in
    /// GetDataFromSqlStatementApi.
    /// </summary>
    private const int SqlStatementMaxTries = 10;
    private const string RequestVendor = "Torlatro_Torlatro";
    /// <summary>
    /// Schemas with these names are skipped in every catalog, even when SchemaNames lists them.
    /// </summary>
    private HashSet<string> IgnoredSchemas { get; } = ["information_schema"];
    /// <summary>
    /// Entries whose table_type is one of these go to the views list in LoadTables; every other
    /// non-empty type goes to tables.
    /// </summary>
    private HashSet<string> TableTypeView { get; } = ["VIEW", "MATERIALIZED_VIEW", "STREAMING_TABLE"];
    /// <summary>
    /// Set on the statement body only when UseArrowStream is true, which also switches chunk
    /// parsing to the Arrow reader.
    /// </summary>
    private const string FormatArrowStream = "ARROW_STREAM";
    /// <summary>
    /// Used here only in log output; without Arrow the statement body keeps the format it was
    /// constructed with.
    /// </summary>
    private const string FormatJsonArray = "JSON_ARRAY";
    /// <summary>
    /// A null value counts as disabled, because every check uses the pattern is { Enabled: true }.
    /// </summary>
    private readonly SensitiveLoggingOptions? _sensitiveLogging;
    /// <summary>
    /// Upper bound, in characters, on any response body written to debug logs.
    /// </summary>
    private const int MaxLoggedBodyLength = 2000;

    public DatabricksOldProvider(
        ILogger<DatabricksOldProvider> logger,
        DatabricksOldConnectionOptions connectionOptions,
        DatabricksOldProviderSettings providerSettings,
        IProxyHttpClientFactory clientFactory,
        ITimeService timeService,
        SensitiveLoggingOptions? sensitiveLogging = null)
    {
        _sensitiveLogging = sensitiveLogging;
        _logger = logger;
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
        _clientFactory = clientFactory;
        _timeService = timeService;
        // The configured token may be a static personal token or empty; when it is empty, the
        // first EnsureValidToken fetches one through OAuth.
        _authToken = connectionOptions.AuthToken;
        _tokenAcquiredAt = DateTime.MinValue;
    }

    /// <summary>
    /// Builds an API client from the factory using the connection's proxy settings. The timeout
    /// falls back to the default when the setting is null, zero or negative: 0 gives the default,
    /// 120 gives 120 s.
    /// </summary>
    private HttpClient GetClient()
    {
        var client = _clientFactory.GetClient(_connectionOptions.ProxyProtocol, _connectionOptions.ProxyHost,
            _connectionOptions.ProxyPort, _connectionOptions.ProxyBypassOnLocal);

        // GetUrl always produces absolute URLs, so requests do not depend on this base address.
        client.BaseAddress = new Uri(_connectionOptions.ApiUrl);
        var timeoutSeconds = _providerSettings.HttpTimeoutInSeconds ?? DatabricksOldProviderSettings.DefaultHttpTimeoutInSeconds;
        client.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : DatabricksOldProviderSettings.DefaultHttpTimeoutInSeconds);

        return client;
    }

    /// <summary>
    /// Client for downloading result chunks from external links. No base address and no
    /// Authorization header are set, and DownloadExternalLinkCore adds none, so these downloads
    /// carry no bearer token.
    /// </summary>
    private HttpClient GetExternalLinkClient()
    {
        var client = _clientFactory.GetClient(_connectionOptions.ProxyProtocol, _connectionOptions.ProxyHost,
            _connectionOptions.ProxyPort, _connectionOptions.ProxyBypassOnLocal);

        // Uses its own timeout setting, with the same fallback rule as GetClient for null or
        // non-positive values.
        var timeoutSeconds = _providerSettings.ExternalLinkTimeoutInSeconds ?? DatabricksOldProviderSettings.DefaultExternalLinkTimeoutInSeconds;
        client.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : DatabricksOldProviderSettings.DefaultExternalLinkTimeoutInSeconds);

        return client;
    }

    /// <summary>
    /// Only the semaphore is released here; clients obtained from the factory are not disposed by
    /// this class.
    /// </summary>
    public void Dispose()
    {
        _tokenLock.Dispose();
    }

    /// <summary>
    /// A 5000-character body is logged as its first 2000 characters plus the truncation marker.
    /// Shorter bodies pass through unchanged.
    /// </summary>
    private static string TruncateBody(string body)
        => body.Length > MaxLoggedBodyLength
            ? body[..MaxLoggedBodyLength] + "…(truncated)"
            : body;

    /// <summary>
    /// Central request path for every workspace API call. Each loop pass ends in one of four ways:
    /// parse and return on success; refresh and retry once on 401 under OAuth; sleep and retry on
    /// throttling or server errors until the retry budget is spent; or throw. Every exception,
    /// including cancellation and its own HttpRequestException, is rewrapped with the sanitized URL
    /// in the message.
    /// </summary>
    private async Task<JToken> SendRequest(HttpClient client, string url, CancellationToken cancellationToken,
        HttpMethod? method = null, object? body = null)
    {
        var responseString = string.Empty;
        var retryInterval = TimeSpan.Zero;
        var tokenRefreshed = false;
        try
        {
            while (true)
            {
                // The request is rebuilt on each pass because an HttpRequestMessage cannot be sent
                // a second time.
                var request = new HttpRequestMessage(method ?? HttpMethod.Get, url);
                // Read on every pass, so a retry after a token refresh uses whatever token
                // EnsureValidToken stored.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("user-agent", RequestVendor);
                // A JSON body is always attached; GET calls without a body send an empty object
                // {}.
                request.Content = JsonContent.Create(body ?? new { });

                _logger.LogDebug("Sending request to client: {Method} {Url}", method ?? HttpMethod.Get, LogSafeUri.Describe(url));

                using var response = await client.SendAsync(request, cancellationToken);
                responseString = await response.Content.ReadAsStringAsync(cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    // A success response whose body is not valid JSON throws here and is rewrapped
                    // by the catch below.
                    var result = JToken.Parse(responseString);
                    if (_sensitiveLogging is { Enabled: true })
                        _logger.LogDebug("Databricks {StatusCode} {Url}: {Body}",
                            (int)response.StatusCode, LogSafeUri.Describe(url), TruncateBody(responseString));
                    return result;
                }

                // The tokenRefreshed flag allows one refresh per call. A second 401, or any 401
                // under personal-token auth, falls through to the generic error path.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !tokenRefreshed && IsUsingOAuth)
                {
                    _logger.LogWarning("Received 401 Unauthorized from {Url}, refreshing OAuth2 token and retrying", LogSafeUri.Describe(url));
                    await EnsureValidToken(client, cancellationToken);
                    tokenRefreshed = true;
                    continue;
                }

                // Throttling is also detected from the body text, because the status code alone
                // may not show it.
                if (response.StatusCode == HttpStatusCode.TooManyRequests ||
                    response.StatusCode == HttpStatusCode.ServiceUnavailable ||
                    response.StatusCode == HttpStatusCode.InternalServerError ||
                    responseString.Contains("REQUEST_LIMIT_EXCEEDED"))
                {
                    var delayTime = TimeSpan.FromSeconds(30);
                    if (response.Headers.TryGetValues("Retry-After", out var values))
                    {
                        // Retry-After may be a number of seconds or a date; it is resolved against
                        // the current time from the time service. If it cannot be parsed, the
                        // 30-second default stays.
                        delayTime = RetryAfterUtil.TryParseDelay(values, _timeService.GetOffsetNow()) ?? delayTime;
                    }

                    // The budget is checked before sleeping, so the call fails fast once the
                    // summed waits have reached 10 minutes.
                    if (retryInterval >= _apiMaxRetryTimeout)
                    {
                        throw new HttpRequestException(
                            "Retries limit of 10 minutes exceeded when calling " + LogSafeUri.Describe(url));
                    }

                    _logger.Log(LogLevel.Information,
                        "Waiting {DelayTotalSeconds} due to receiving {ResponseStatusCode} response from Databricks api",
                        delayTime.TotalSeconds, response.StatusCode);

                    await Task.Delay(delayTime, cancellationToken);
                    // Only the time actually slept is summed; time spent on the requests
                    // themselves does not count toward the budget.
                    retryInterval += delayTime;
                    continue;
                }

                // Any other non-success status ends the call. The body is logged only when
                // sensitive logging is on, and then truncated.
                var safeUrl = LogSafeUri.Describe(url);
                _logger.LogWarning("Received HTTP {StatusCode} from {Url}", (int)response.StatusCode, safeUrl);
                if (_sensitiveLogging is { Enabled: true })
                    _logger.LogDebug("Databricks error response body from {Url}: {Content}", safeUrl, TruncateBody(responseString));
                throw new HttpRequestException($"HTTP {(int)response.StatusCode} from {safeUrl}");
            }
        }
        catch (Exception e)
        {
            // Callers always receive this wrapper type, so a caller cannot tell an HTTP failure
            // from a parse failure or a cancellation by exception type alone.
            throw new Exception(
                "Error when getting data from Databricks API " + LogSafeUri.Describe(url) + ": " + e.Message, e);
        }
    }

    /// <summary>
    /// Selects the parser for a chunk: the Arrow stream reader when the statement was run as
    /// ARROW_STREAM, otherwise a plain JSON array.
    /// </summary>
    private Task<JArray> DownloadChunk(HttpClient client, string externalUrl, bool useArrowStream,
        Func<Task<string>>? refetchUrl = null, CancellationToken cancellationToken = default)
    {
        return useArrowStream
            ? DownloadExternalLinkCore(client, externalUrl, ParseArrowResponse, refetchUrl, cancellationToken)
            : DownloadExternalLinkCore(client, externalUrl, ParseJsonResponse, refetchUrl, cancellationToken);
    }

    /// <summary>
    /// Downloads one external link, with at most two attempts. A 403 on the first attempt is
    /// treated as an expired link, so refetchUrl obtains a fresh URL and the loop tries once more.
    /// A 403 without a refetch callback, or on the second attempt, throws like any other failure
    /// status.
    /// </summary>
    private async Task<JArray> DownloadExternalLinkCore(
        HttpClient client,
        string externalLinkUrl,
        Func<HttpResponseMessage, CancellationToken, Task<JArray>> parseResponse,
        Func<Task<string>>? refetchUrl = null,
        CancellationToken cancellationToken = default)
    {
        var urlToDownload = externalLinkUrl;
        const int maxAttempts = 2;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Each URL, including a re-fetched one, passes SsrfGuard.ValidateAsync before any
            // request is sent to it.
            await SsrfGuard.ValidateAsync(urlToDownload, cancellationToken);

            // A bare GET; external links are requested without the API's bearer token or custom
            // headers.
            using var request = new HttpRequestMessage(HttpMethod.Get, urlToDownload);
            _logger.LogDebug("Downloading external link (attempt {Attempt}): {Url}", attempt, LogSafeUri.Describe(urlToDownload));

            using var response = await client.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Forbidden && attempt == 0 && refetchUrl is not null)
            {
                _logger.LogInformation("External link expired (403), re-fetching chunk URL");
                urlToDownload = await refetchUrl();
                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Failed to download external link: {response.StatusCode}");
            }

            // The response is handed to the parser while still open; the using declarations
            // dispose it after parsing completes.
            return await parseResponse(response, cancellationToken);
        }

        throw new Exception("Failed to download external link after retry");
    }

    /// <summary>
    /// Buffers the whole chunk as a string and requires a top-level JSON array. An object or scalar
    /// throws, naming the token type it found.
    /// </summary>
    private static async Task<JArray> ParseJsonResponse(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
        var parsed = JToken.Parse(responseString);

        if (parsed is not JArray jsonArray)
            throw new Exception($"External link response is not a JSON array: {parsed.Type}");

        return jsonArray;
    }

    private static async Task<JArray> ParseArrowResponse(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The stream stays open for the whole Arrow read and is disposed when parsing ends.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await ParseArrowStream(stream, cancellationToken);
    }

    /// <summary>
    /// Converts an Arrow IPC stream into a JArray with one JObject per row, processing record
    /// batches in order. All rows of the stream are held in memory at once; the caller bounds this
    /// by handling one chunk at a time.
    /// </summary>
    internal static async Task<JArray> ParseArrowStream(Stream stream, CancellationToken cancellationToken = default)
    {
        using var reader = new ArrowStreamReader(stream);
        var result = new JArray();

        RecordBatch? batch;
        while ((batch = await reader.ReadNextRecordBatchAsync(cancellationToken)) is not null)
        {
            // Each batch is disposed after its rows are turned into JTokens, so only one batch's
            // Arrow buffers are alive at a time.
            using (batch)
            {
                var columnNames = new string[batch.ColumnCount];
                var columns = new IArrowArray[batch.ColumnCount];
                for (var i = 0; i < batch.ColumnCount; i++)
                {
                    // Names are read from each batch's own schema on every batch rather than
                    // cached once.
                    columnNames[i] = batch.Schema.GetFieldByIndex(i).Name;
                    columns[i] = batch.Column(i);
                }

                for (var row = 0; row < batch.Length; row++)
                {
                    var obj = new JObject();
                    for (var col = 0; col < batch.ColumnCount; col++)
                    {
                        // JObject keeps insertion order, so properties follow schema column order.
                        // The temp-file writer relies on this when it turns each object back into
                        // a positional array. If two columns share a name, the later one gets a
                        // suffixed key so that both values are kept.
                        var key = columnNames[col];
                        // With three columns all named x, the keys become x, x_1 and x_2. If a
                        // suffixed key is also taken, the suffix is appended again until the key
                        // is free.
                        while (obj.ContainsKey(key))
                            key += "_" + col;
                        obj[key] = GetArrowValue(columns[col], row);
                    }

                    result.Add(obj);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Maps one Arrow cell to a JSON value, testing nulls first so no typed getter sees a null
    /// slot. Decimal128 becomes a .NET decimal and Decimal256 a string. Binary becomes Base64,
    /// timestamps become round-trip ISO 8601 text, and dates become yyyy-MM-dd. Time32/Time64 stay
    /// raw integers in the array's unit.
    /// </summary>
    internal static JToken GetArrowValue(IArrowArray array, int index)
    {
        if (array.IsNull(index))
            return JValue.CreateNull();

        return array switch
        {
            StringArray s => new JValue(s.GetString(index)),
            LargeStringArray ls => new JValue(ls.GetString(index)),
            BooleanArray b => new JValue(b.GetValue(index)),
            Int8Array i8 => new JValue(i8.GetValue(index)),
            Int16Array i16 => new JValue(i16.GetValue(index)),
            Int32Array i32 => new JValue(i32.GetValue(index)),
            Int64Array i64 => new JValue(i64.GetValue(index)),
            UInt8Array u8 => new JValue(u8.GetValue(index)),
            UInt16Array u16 => new JValue(u16.GetValue(index)),
            UInt32Array u32 => new JValue(u32.GetValue(index)),
            UInt64Array u64 => new JValue(u64.GetValue(index)),
            FloatArray f => new JValue(f.GetValue(index)),
            DoubleArray d => new JValue(d.GetValue(index)),
            Decimal128Array d128 => new JValue((decimal)d128.GetSqlDecimal(index)!.Value),
            Decimal256Array d256 => new JValue(d256.GetString(index)),
            BinaryArray bin => new JValue(Convert.ToBase64String(bin.GetBytes(index).ToArray())),
            TimestampArray ts => new JValue(ts.GetTimestamp(index)?.ToString("o")),
            Date32Array d32 => new JValue(d32.GetDateTimeOffset(index)?.ToString("yyyy-MM-dd")),
            Date64Array d64 => new JValue(d64.GetDateTimeOffset(index)?.ToString("yyyy-MM-dd")),
            Time32Array t32 => new JValue(t32.GetValue(index)),
            Time64Array t64 => new JValue(t64.GetValue(index)),
            _ => new JValue($"unsupported:{array.GetType().Name}")
        };
    }

    /// <summary>
    /// Accepts both response shapes: links at the top level, or nested under result as in a
    /// statement status response. Only the first link is used, so each call yields exactly one URL
    /// or throws.
    /// </summary>
    private static string GetExternalLinkUrl(JToken response)
    {
        var links = response["external_links"] ?? response.SelectToken("result.external_links");

        if (links is null || !links.HasValues)
        {
            throw new Exception("No external_links found in response");
        }

        // An entry without an external_link field, or with an empty one, is rejected the same way
        // as a missing list.
        var link = links[0]?["external_link"]?.Value<string>();
        if (string.IsNullOrEmpty(link))
        {
            throw new Exception("external_link URL is empty in response");
        }

        return link;
    }

    /// <summary>
    /// Runs an OAuth2 client-credentials exchange against the workspace token endpoint. ClientId
    /// and Secret are sent as ASCII Base64 Basic credentials, and the returned access_token is
    /// stored with its acquisition time. Callers reach it through EnsureValidToken, under
    /// _tokenLock.
    /// </summary>
    private async Task GetAuthToken(HttpClient client, CancellationToken cancellationToken)
    {
        // GetUrl forces https and the default port, whatever scheme and port ApiUrl carries.
        var url = GetUrl("{0}/oidc/v1/token");
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        var clientCredentials = _connectionOptions.ClientId + ":" + _connectionOptions.Secret;
        var encodedCredentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(clientCredentials));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

        var requestContent = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "scope", "all-apis" }
        };

        request.Content = new FormUrlEncodedContent(requestContent);

        var content = string.Empty;
        try
        {
            var result = await client.SendAsync(request, cancellationToken);
            // The body is read before EnsureSuccessStatusCode so that the catch block can log it
            // on an error status.
            content = await result.Content.ReadAsStringAsync(cancellationToken);
            result.EnsureSuccessStatusCode();

            var json = JObject.Parse(content);
            // A response without access_token throws here and ends up in the wrapped exception
            // below.
            _authToken = json["access_token"]!.Value<string>();
            // Taken from the same time service that EnsureValidToken compares against, so token
            // age is measured on one clock.
            _tokenAcquiredAt = _timeService.GetUtcNow();
            _logger.LogInformation("Successfully acquired new OAuth2 access token");
        }
        catch (Exception e)
        {
            // The content.Length check skips the log when the failure happened before any body was
            // read, for example on a connection error.
            if (_sensitiveLogging is { Enabled: true } && content.Length > 0)
                _logger.LogDebug("Databricks OAuth2 token response body: {Content}", TruncateBody(content));
            throw new Exception("Cannot get AuthToken from Databricks OAuth2 api: " + e.Message, e);
        }
    }

    /// <summary>
    /// A non-empty ClientId selects OAuth; otherwise the token from the connection options is used
    /// as a static bearer token.
    /// </summary>
    private bool IsUsingOAuth => !string.IsNullOrEmpty(_connectionOptions.ClientId);

    /// <summary>
    /// Called before request sequences and between long-running steps. Under the lock, an empty
    /// token is fetched immediately. A static token is left alone. An OAuth token is replaced once
    /// it reaches 50 minutes: checked at minute 49 it stays, at minute 50 it is refreshed.
    /// </summary>
    private async Task EnsureValidToken(HttpClient client, CancellationToken cancellationToken)
    {
        // Waiting happens before the try block, so a cancelled wait throws without calling Release
        // on a semaphore it never entered.
        await _tokenLock.WaitAsync(cancellationToken);
        try
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                await GetAuthToken(client, cancellationToken);
                return;
            }

            // Proactive refresh for PAT auth can't recover from expiry, since PAT is static.
            if (!IsUsingOAuth) return;

            var tokenAge = _timeService.GetUtcNow() - _tokenAcquiredAt;
            if (tokenAge >= TokenRefreshThreshold)
            {
                _logger.LogInformation(
                    "OAuth2 token is {TokenAgeMinutes:F0} minutes old (threshold: {ThresholdMinutes} min), refreshing proactively",
                    tokenAge.TotalMinutes, TokenRefreshThreshold.TotalMinutes);
                await GetAuthToken(client, cancellationToken);
            }
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Succeeds when the base URL passes the guard, a token is available, and the catalog list
    /// request returns a success status. The list itself is discarded; any failure surfaces as an
    /// exception.
    /// </summary>
    public async Task TestConnection(CancellationToken cancellationToken)
    {
        await SsrfGuard.ValidateAsync(_connectionOptions.ApiUrl, cancellationToken);

        var client = GetClient();
        await EnsureValidToken(client, cancellationToken);

        var url = GetUrl("{0}/api/2.1/unity-catalog/catalogs");
        await SendRequest(client, url, cancellationToken);
    }

    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>
    /// Lazy async stream: no request is sent until enumeration starts, and each item is produced
    /// only when it is pulled. For each selected catalog it yields the catalog details. For each
    /// kept schema it then yields the enriched schema, followed by table lineage and column lineage
    /// when those settings are on and rows came back. Every call here uses CancellationToken.None.
    /// </summary>
    public async IAsyncEnumerable<(string, JToken)> FetchProviderSpecific()
    {
        await SsrfGuard.ValidateAsync(_connectionOptions.ApiUrl);
        var client = GetClient();
        await EnsureValidToken(client, CancellationToken.None);

        var catalogsUrl = GetUrl("{0}/api/2.1/unity-catalog/catalogs");
        var catalogsLoad = await SendRequest(client, catalogsUrl, CancellationToken.None);
        var catalogsChildren = catalogsLoad["catalogs"]?.Children();

        // A missing catalogs array ends the stream with an exception before anything is yielded.
        if (catalogsChildren is null)
        {
            throw new Exception("Cannot get Catalogs");
        }

        HashSet<string>? catalogNames = null;
        HashSet<string>? schemaNames = null;

        // An empty list means no catalog filter; the set uses the default case-sensitive string
        // comparison.
        if (_providerSettings.CatalogNames.Count > 0)
        {
            catalogNames = _providerSettings.CatalogNames.ToHashSet();
        }

        // Schema names are matched by name alone, so SchemaNames ["sales"] keeps a schema called
        // sales in every selected catalog.
        if (_providerSettings.SchemaNames.Count > 0)
        {
            schemaNames = _providerSettings.SchemaNames.ToHashSet();
        }

        foreach (var catalog in catalogsChildren)
        {
            var catalogName = catalog["name"]!.Value<string>();
            if (string.IsNullOrEmpty(catalogName))
                throw new Exception("Catalog Name is NULL or empty");

            if (catalogNames is not null && !catalogNames.Contains(catalogName))
                continue;

            _logger.LogInformation("Loading Catalog [{CatalogName}]", catalogName);
            // Catalog details come from a separate per-catalog request rather than from the list
            // entry above.
            yield return ("core_databricks_api_catalog", await LoadCatalog(client, catalogName));

            var schemasUrl = GetUrl("{0}/api/2.1/unity-catalog/schemas?catalog_name={1}", catalogName);
            var schemasLoad = await SendRequest(client, schemasUrl, CancellationToken.None);
            var schemasChildren = schemasLoad["schemas"]?.Children();

            // A catalog whose schema response has no schemas array is skipped silently after its
            // details were yielded.
            if (schemasChildren is null)
                continue;

            foreach (var schema in schemasChildren)
            {
                var schemaName = schema["name"]!.Value<string>();
                if (string.IsNullOrEmpty(schemaName))
                    throw new Exception("Schema Name is NULL or empty");

                if (IgnoredSchemas.Contains(schemaName) || (schemaNames is not null && !schemaNames.Contains(schemaName)))
                    continue;

                // A detached copy of the list entry; tables, views and other lists are attached to
                // the copy.
                var schemaObject = schema.DeepClone() as JObject;

                if (schemaObject is null)
                    throw new Exception("Cannot parse schema");

                _logger.LogInformation("Loading Schema [{CatalogName} / {SchemaName}]", catalogName, schemaName);
                var (tables, views) = await LoadTables(client, catalogName, schemaName);
                schemaObject.Add("tables", tables);
                schemaObject.Add("views", views);

                var volumeLoad = await LoadVolumes(client, catalogName, schemaName);
                // Volumes, functions and models are stored as the raw arrays taken from their
                // responses.
                schemaObject.Add("volumes", volumeLoad["volumes"]);

                var functionLoad = await LoadFunctions(client, catalogName, schemaName);
                schemaObject.Add("functions", functionLoad["functions"]);

                var modelsLoad = await LoadModels(client, catalogName, schemaName);
                schemaObject.Add("models", modelsLoad["registered_models"]);

                yield return ("core_databricks_api_schema", schemaObject);

                // Only a JObject carrying result.data_array is yielded. The empty objects returned
                // for a missing warehouse, zero rows, a timeout or a missing field are dropped
                // without a yield.
                if (_providerSettings.LoadTableLineageViaStatements is true)
                {
                    var tableLineage = await LoadTableLinageViaStatement(client, catalogName, schemaName);
                    if (tableLineage is JObject tableLineageObject &&
                        tableLineageObject.SelectToken("result.data_array") is not null)
                    {
                        yield return ("core_databricks_api_table_lineage", tableLineage);
                    }
                }

                if (_providerSettings.LoadColumnLineageViaStatements is true)
                {
                    var columnLineage = await LoadColumnLinageViaStatement(client, catalogName, schemaName);
                    if (columnLineage is JObject columnLineageObject &&
                        columnLineageObject.SelectToken("result.data_array") is not null)
                    {
                        yield return ("core_databricks_api_column_lineage", columnLineage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the table lineage query for one schema on the configured SQL warehouse and returns the
    /// statement response. A custom TableLineageStatement replaces the default query.
    /// </summary>
    private async Task<JToken> LoadTableLinageViaStatement(HttpClient client, string catalogName,
        string schemaName)
    {
        _logger.LogInformation("Loading Table Lineage via Statement [{CatalogName}].[{SchemaName}]", catalogName,
            schemaName);
        var statement = _providerSettings.TableLineageStatement;

        // The default query filters through the named parameters :catalog and :schema, which are
        // supplied below.
        if (string.IsNullOrEmpty(statement))
        {
            statement =
                "SELECT DISTINCT account_id, metastore_id, CAST(workspace_id AS STRING), entity_type, CAST(NULL AS STRING), CAST(NULL AS STRING), source_table_full_name, source_table_catalog, source_table_schema, source_table_name, source_path, source_type, target_table_full_name, target_table_catalog, target_table_schema, target_table_name, target_path, target_type, CAST(NULL AS STRING), CAST(NULL AS STRING), CAST(NULL AS STRING) FROM system.access.table_lineage WHERE source_table_catalog = :catalog AND source_table_schema = :schema AND source_table_name IS NOT NULL AND target_table_name IS NOT NULL";
        }
        
        // Checked per schema, so a missing WarehouseId logs one error for every schema processed.
        if (string.IsNullOrEmpty(_providerSettings.WarehouseId))
        {
            _logger.LogError("WarehouseId is not defined");
            return new JObject();
        }
        
        // A custom statement may also use {0}: "... = '{0}'" run for schema sales becomes "... =
        // 'sales'". The default query has no placeholder, so it passes through unchanged.
        var statementRequestSql = string.Format(statement, schemaName);
        var statementRequestParameters = new Dictionary<string, string>
        {
            { "schema", schemaName },
            { "catalog", catalogName }
        };
        // The catalog name goes both into the body's catalog field and into the :catalog
        // parameter.
        var requestStatement = new DatabricksOldStatementBody(_providerSettings.WarehouseId, catalogName,
            statementRequestSql, statementRequestParameters);

        return await GetDataFromSqlStatementApi(client, requestStatement);
    }

    /// <summary>
    /// Same flow as the table lineage loader, but with the column lineage query, which also
    /// requires non-null source and target column names.
    /// </summary>
    private async Task<JToken> LoadColumnLinageViaStatement(HttpClient client, string catalogName,
        string schemaName)
    {
        _logger.LogInformation("Loading Column Lineage via Statement [{CatalogName}].[{SchemaName}]", catalogName,
            schemaName);
        var statement = _providerSettings.ColumnLineageStatement;

        if (string.IsNullOrEmpty(statement))
        {
            statement =
                "SELECT DISTINCT account_id, metastore_id, CAST(workspace_id AS STRING), entity_type, CAST(NULL AS STRING), CAST(NULL AS STRING), source_table_full_name, source_table_catalog, source_table_schema, source_table_name, source_path, source_type, source_column_name, target_table_full_name, target_table_catalog, target_table_schema, target_table_name, target_path, target_type, target_column_name, CAST(NULL AS STRING), CAST(NULL AS STRING), CAST(NULL AS STRING) FROM system.access.column_lineage WHERE source_table_catalog = :catalog AND source_table_schema = :schema AND source_table_name IS NOT NULL AND target_table_name IS NOT NULL AND source_column_name IS NOT NULL AND target_column_name IS NOT NULL";
        }

        if (string.IsNullOrEmpty(_providerSettings.WarehouseId))
        {
            _logger.LogError("WarehouseId is not defined");
            return new JObject();
        }

        var statementRequestSql = string.Format(statement, schemaName);
        var statementRequestParameters = new Dictionary<string, string>
        {
            { "schema", schemaName },
            { "catalog", catalogName }
        };
        var requestStatement = new DatabricksOldStatementBody(_providerSettings.WarehouseId, catalogName,
            statementRequestSql, statementRequestParameters);

        return await GetDataFromSqlStatementApi(client, requestStatement);
    }

    /// <summary>
    /// Submits a statement and returns its response, with one of three outcomes. On success the
    /// response gets result.data_array set to a file-backed token and result.row_count set. A
    /// missing id, state, manifest or chunk count, zero rows, or an exhausted poll budget returns
    /// an empty JObject. Any other final state returns the response as received.
    /// </summary>
    private async Task<JToken> GetDataFromSqlStatementApi(HttpClient client, DatabricksOldStatementBody body)
    {
        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();

        var statementExecuteUrl = GetUrl("{0}/api/2.0/sql/statements");

        var useArrowStream = _providerSettings.UseArrowStream is true;
        if (useArrowStream)
            body.Format = FormatArrowStream;

        _logger.LogInformation("Executing SQL statement on warehouse {WarehouseId}, catalog {Catalog}, format {Format}",
            body.WarehouseId, body.Catalog, useArrowStream ? FormatArrowStream : FormatJsonArray);
        var result = await SendRequest(client, statementExecuteUrl, CancellationToken.None, HttpMethod.Post, body);
        var statementId = result["statement_id"]?.Value<string>();

        if (string.IsNullOrEmpty(statementId))
        {
            _logger.LogError("SQL statement API returned no statement_id");
            return new JObject();
        }

        var stateToken = result.SelectToken("status.state")?.Value<string>();
        if (string.IsNullOrEmpty(stateToken))
        {
            _logger.LogError("SQL statement {StatementId} returned no status state", statementId);
            return new JObject();
        }
        var state = stateToken;
        _logger.LogInformation("SQL statement {StatementId} initial state: {State}", statementId, state);

        // Polling happens only if the submission did not already reach a final state. A statement
        // that finishes within the submit call skips straight to the state check.
        var checkResultProcessStarted = state is "PENDING" or "RUNNING";
        if (checkResultProcessStarted)
        {
            var waitInSeconds = _providerSettings.SqlStatementWaitInSeconds ?? SqlStatementWaitInSeconds;
            var maxTries = _providerSettings.SqlStatementMaxTries ?? SqlStatementMaxTries;
            var pollingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var countOfTries = 1;
            // Trace with defaults of 10 s and 10 tries: the counter starts at 1 and is compared
            // after each sleep. Passes 1 to 10 each sleep and then poll. Pass 11 sleeps and then
            // gives up, so 11 sleeps (110 s) and 10 status requests happen before the empty
            // result.
            while (state is "PENDING" or "RUNNING")
            {
                _logger.LogInformation(
                    "SQL statement {StatementId}: waiting for result, attempt {CountOfTries}/{MaxTries}, sleeping {SleepTime}s (polling for {ElapsedMinutes:F1} min)",
                    statementId, countOfTries, maxTries, waitInSeconds, pollingStopwatch.Elapsed.TotalMinutes);
                await Task.Delay(TimeSpan.FromSeconds(waitInSeconds));

                if (countOfTries++ > maxTries)
                {
                    _logger.LogError(
                        "SQL statement {StatementId}: max polling attempts reached ({MaxTries} * {SleepTime}s = {TotalWaitMinutes:F1} min)",
                        statementId, maxTries, waitInSeconds, maxTries * waitInSeconds / 60.0);
                    return new JObject();
                }

                // The token is checked before each poll so that a long wait cannot carry an OAuth
                // token past its refresh age.
                await EnsureValidToken(client, CancellationToken.None);
                var resultUrl = GetUrl("{0}/api/2.0/sql/statements/{1}", statementId);
                result = await SendRequest(client, resultUrl, CancellationToken.None);
                // A missing state during polling is treated as a failure rather than as still
                // running.
                state = result.SelectToken("status.state")?.Value<string>();
                if (string.IsNullOrEmpty(state))
                {
                    _logger.LogError("SQL statement {StatementId}: status became undefined during polling", statementId);
                    return new JObject();
                }
            }

            _logger.LogInformation("SQL statement {StatementId}: polling finished with state {State} after {ElapsedMinutes:F1} min",
                statementId, state, pollingStopwatch.Elapsed.TotalMinutes);
        }

        // Both the poll loop and the initial response lead here; only SUCCEEDED results are
        // downloaded.
        if (state == "SUCCEEDED")
        {
            var manifest = result["manifest"];
            if (manifest is null)
            {
                _logger.LogError("SQL statement {StatementId}: manifest missing from response", statementId);
                return new JObject();
            }
            var totalRowCount = SafeJson.Val<int>(manifest["total_row_count"]);
            // A missing or zero row count returns an empty object, which FetchProviderSpecific
            // then drops.
            if (totalRowCount is null or 0)
            {
                _logger.LogDebug("SQL statement {StatementId}: result has zero rows", statementId);
                return new JObject();
            }
            var totalChunkCount = SafeJson.Val<int>(manifest["total_chunk_count"]);
            if (totalChunkCount is null)
            {
                _logger.LogError("SQL statement {StatementId}: total_chunk_count missing from manifest", statementId);
                return new JObject();
            }

            // Download all chunks and combine data, stream to temp file to avoid holding
            // the entire result set as a JArray in memory.
            var downloadStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Chunks are downloaded with the separate external-link client and its own timeout,
            // while link lookups use the API client.
            var externalClient = GetExternalLinkClient();

            _logger.LogInformation(
                "SQL statement {StatementId}: downloading {TotalRowCount} rows in {TotalChunkCount} chunks",
                statementId, totalRowCount, totalChunkCount);

            // The rows go to a temporary file shaped as [[...],[...]]. The tempFileOwned flag
            // records whether the file was handed on: any exception before that deletes it in the
            // finally block, and after the hand-off it is kept.
            var tempFilePath = Path.GetTempFileName();
            var tempFileOwned = false;
            try
            {
                await using (var tempFileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
                await using (var tempWriter = new StreamWriter(tempFileStream, System.Text.Encoding.UTF8))
                {
                    await tempWriter.WriteAsync('[');

                    // The flag spans all chunks, so commas fall correctly at chunk boundaries: 2
                    // rows then 1 row gives [r0,r1,r2].
                    var isFirstRow = true;
                    for (var chunkIdx = 0; chunkIdx < totalChunkCount.Value; chunkIdx++)
                    {
                        // Checked per chunk because downloading many chunks can take longer than
                        // the token refresh age.
                        await EnsureValidToken(client, CancellationToken.None);
                        JArray chunkData;
                        if (chunkIdx == 0)
                        {
                            // The link for chunk 0 comes from the statement response already in
                            // hand. On a 403, the callback asks the statement endpoint again for a
                            // fresh link.
                            var url = GetExternalLinkUrl(result);
                            chunkData = await DownloadChunk(externalClient, url, useArrowStream,
                                async () => GetExternalLinkUrl(await SendRequest(client,
                                    GetUrl("{0}/api/2.0/sql/statements/{1}", statementId), CancellationToken.None)));
                        }
                        else
                        {
                            // Every later chunk needs its own request to the chunk endpoint to get
                            // its link. The callback repeats that request when the link has
                            // expired.
                            var chunkUrl = GetUrl("{0}/api/2.0/sql/statements/{1}/result/chunks/{2}", statementId,
                                chunkIdx.ToString());
                            var chunkResult = await SendRequest(client, chunkUrl, CancellationToken.None);
                            var url = GetExternalLinkUrl(chunkResult);
                            chunkData = await DownloadChunk(externalClient, url, useArrowStream,
                                async () => GetExternalLinkUrl(await SendRequest(client,
                                    GetUrl("{0}/api/2.0/sql/statements/{1}/result/chunks/{2}", statementId,
                                        chunkIdx.ToString()), CancellationToken.None)));
                        }

                        foreach (var row in chunkData)
                        {
                            if (!isFirstRow)
                                await tempWriter.WriteAsync(',');

                            // Rows parsed from Arrow are objects; write their values as a JSON array
                            // so every row has the same shape as the JSON_ARRAY format.
                            if (row is JObject jsonRow)
                            {
                                await tempWriter.WriteAsync('[');
                                var first = true;
                                foreach (var prop in jsonRow.Properties())
                                {
                                    if (!first) await tempWriter.WriteAsync(',');
                                    await tempWriter.WriteAsync(prop.Value.ToString(Formatting.None));
                                    first = false;
                                }
                                await tempWriter.WriteAsync(']');
                            }
                            else
                            {
                                // JSON_ARRAY rows are already positional arrays and are written
                                // unchanged.
                                await tempWriter.WriteAsync(row.ToString(Formatting.None));
                            }

                            isFirstRow = false;
                        }

                        _logger.LogInformation(
                            "SQL statement {StatementId}: chunk [{Chunk}/{TotalChunkCount}] loaded with {RowCount} rows ({ElapsedMinutes:F1} min elapsed)",
                            statementId, chunkIdx, totalChunkCount, chunkData.Count, downloadStopwatch.Elapsed.TotalMinutes);
                    }

                    await tempWriter.WriteAsync(']');
                }

                _logger.LogInformation(
                    "SQL statement {StatementId}: all {TotalChunkCount} chunks downloaded, {TotalRows} rows in {DownloadMinutes:F1} min",
                    statementId, totalChunkCount, totalRowCount, downloadStopwatch.Elapsed.TotalMinutes);
                // Measured after both writers were disposed, so the length includes every flushed
                // byte.
                var fileSize = new FileInfo(tempFilePath).Length;
                if (fileSize > 100L * 1024 * 1024) // 100 MB
                {
                    _logger.LogWarning(
                        "SQL statement {StatementId}: temp file is {SizeMB:F0} MB, consider using DISTINCT in custom lineage statement",
                        statementId, fileSize / (1024.0 * 1024));
                }

                // The existing result object is reused, so its other fields stay next to the file
                // token. row_count takes the manifest total rather than a count of the written
                // rows.
                var resultToken = result["result"] as JObject ?? new JObject();
                resultToken["data_array"] = new JsonFileToken(tempFilePath);
                resultToken["row_count"] = totalRowCount;

                // Write result back — if "result" was missing, assign explicitly
                if (result["result"] is not JObject)
                {
                    if (result is JObject jResult)
                        jResult["result"] = resultToken;
                }

                // Set last, only after the token holds the path, so a failure on any earlier line
                // still leads to deletion.
                tempFileOwned = true;
            }
            finally
            {
                if (!tempFileOwned)
                {
                    try { File.Delete(tempFilePath); } catch { /* best-effort */ }
                }
            }
        }
        else
        {
            // States such as FAILED or CANCELED are logged together with the whole response, which
            // is then returned unchanged.
            _logger.LogError("SQL statement {StatementId}: finished with unexpected state [{State}]",
                statementId, state);
            _logger.LogError("SQL statement {StatementId}: response body: {Response}", statementId, JsonConvert.SerializeObject(result));
        }

        _logger.LogInformation("SQL statement {StatementId}: total execution time {TotalMinutes:F1} min",
            statementId, totalStopwatch.Elapsed.TotalMinutes);
        return result;
    }

    /// <summary>
    /// Fetches the detail record of one catalog, which FetchProviderSpecific yields as the catalog
    /// item.
    /// </summary>
    private async Task<JToken> LoadCatalog(HttpClient client, string catalogName)
    {
        _logger.LogInformation("Loading Catalog Details [{CatalogName}]", catalogName);
        var url = GetUrl("{0}/api/2.1/unity-catalog/catalogs/{1}", catalogName);

        return await SendRequest(client, url, CancellationToken.None);
    }

    /// <summary>
    /// Lists a schema's tables in one request, including columns and properties, then splits them
    /// into tables and views. Request-based lineage runs only when it is enabled and
    /// statement-based lineage is not. It costs one call per table and, with column lineage, one
    /// per column: 3 tables of 4 columns make 1 + 3 + 12 = 16 requests.
    /// </summary>
    private async Task<(JToken Tables, JToken Views)> LoadTables(HttpClient client, string catalogName,
        string schemaName)
    {
        _logger.LogInformation("Loading Tables [{CatalogName} / {SchemaName}]", catalogName, schemaName);
        var url = GetUrl(
            "{0}/api/2.1/unity-catalog/tables?catalog_name={1}&schema_name={2}&omit_properties=false&omit_columns=false",
            catalogName, schemaName);

        var data = await SendRequest(client, url, CancellationToken.None);

        var views = new JArray();
        var tables = new JArray();

        var dataLoad = data["tables"]?.Children();

        // Without a tables array both lists come back empty rather than throwing.
        if (dataLoad is null)
        {
            return (tables, views);
        }

        if (_providerSettings is
            {
                LoadTableLineageViaRequests: true,
                LoadTableLineageViaStatements: not true
            })
        {
            foreach (var table in dataLoad)
            {
                // A non-object entry throws and aborts the schema; a missing name only skips
                // lineage for that table.
                if (table is not JObject tableObject)
                {
                    throw new Exception($"Cannot parse Table for Schema [{catalogName} / {schemaName}]");
                }

                var tableName = tableObject.Value<string>("name");
                var tableFullName = tableObject.Value<string>("full_name");

                if (string.IsNullOrEmpty(tableName))
                {
                    _logger.LogWarning("Table name is NULL in [{CatalogName} / {SchemaName}]", catalogName,
                        schemaName);
                    continue;
                }

                _logger.LogInformation("Loading Table Linage [{CatalogName} / {SchemaName} / {TableName}]",
                    catalogName, schemaName, tableName);
                // Lineage failures are caught per table and logged at information level. Lineage
                // attached before the failure stays on the table, and the loop moves on to the
                // next table.
                try
                {
                    // https://docs.databricks.com/en/data-governance/unity-catalog/data-lineage.html#requirements
                    var tableLinageUrl =
                        GetUrl("{0}/api/2.0/lineage-tracking/table-lineage?table_name={1}", tableFullName);
                    var tableLinageLoad = await SendRequest(client, tableLinageUrl, CancellationToken.None);

                    // The lineage is attached to the table entry itself, so it is carried into
                    // whichever list the entry lands in below.
                    tableObject.Add("lineage", tableLinageLoad);

                    if (_providerSettings is
                        {
                            LoadColumnLineageViaRequests: true,
                            LoadColumnLineageViaStatements: not true
                        })
                    {
                        var columns = tableObject["columns"]?.Children();
                        // A table without a columns array throws into the catch above, so that
                        // table keeps its table lineage but gets no column lineage.
                        if (columns is null)
                        {
                            throw new Exception(
                                $"Cannot parse Columns Table in Schema [{catalogName} / {schemaName} / {tableName}]");
                        }

                        foreach (var column in columns)
                        {
                            if (column is not JObject columnObject)
                            {
                                throw new Exception(
                                    $"Cannot parse Column for Schema [{catalogName} / {schemaName} / {tableName}]");
                            }

                            var columnName = columnObject.Value<string>("name");
                            if (string.IsNullOrEmpty(columnName))
                            {
                                _logger.LogWarning(
                                    "Column name is NULL in [{CatalogName} / {SchemaName} / {TableName}]",
                                    catalogName, schemaName, tableName);
                                continue;
                            }

                            _logger.LogInformation(
                                "Loading Column Linage [{CatalogName} / {SchemaName} / {TableName} / {ColumnName}]",
                                catalogName, schemaName, tableName, columnName);
                            // https://docs.databricks.com/en/data-governance/unity-catalog/data-lineage.html#requirements
                            var columnLinageUrl = GetUrl(
                                "{0}/api/2.0/lineage-tracking/column-lineage?table_name={1}&column_name={2}",
                                tableFullName, columnName);
                            var columnLinageLoad =
                                await SendRequest(client, columnLinageUrl, CancellationToken.None);

                            columnObject.Add("lineage", columnLinageLoad);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogInformation("Table Linage Exception: {Message}", e.Message);
                }
            }
        }

        // The split runs whether or not lineage was loaded. Entries without a table_type appear in
        // neither list.
        foreach (var table in dataLoad)
        {
            var tableType = table["table_type"]?.Value<string>();
            if (string.IsNullOrEmpty(tableType))
            {
                continue;
            }

            if (TableTypeView.Contains(tableType))
            {
                views.Add(table);
            }
            else
            {
                tables.Add(table);
            }
        }

        return (tables, views);
    }

    /// <summary>
    /// Returns the raw volume list response. When volume lineage is enabled, each volume entry
    /// gains a lineage field from the table-lineage endpoint, queried with the volume's full name.
    /// </summary>
    private async Task<JToken> LoadVolumes(HttpClient client, string catalogName, string schemaName)
    {
        _logger.LogInformation("Loading Volumes [{CatalogName} / {SchemaName}]", catalogName, schemaName);
        var url = GetUrl("{0}/api/2.1/unity-catalog/volumes?catalog_name={1}&schema_name={2}", catalogName, schemaName);
        var data = await SendRequest(client, url, CancellationToken.None);

        var dataLoad = data["volumes"]?.Children();
        // A response without a volumes array is returned as is, and the caller then reads a null
        // volumes entry from it.
        if (dataLoad is null)
        {
            return data;
        }

        if (_providerSettings.LoadVolumeLineageViaRequests is true)
        {
            foreach (var volume in dataLoad)
            {
                if (volume is not JObject volumeObject)
                {
                    throw new Exception($"Cannot parse Volume for Schema [{catalogName} / {schemaName}]");
                }

                var volumeName = volumeObject.Value<string>("name");
                var volumeFullName = volumeObject.Value<string>("full_name");

                if (string.IsNullOrEmpty(volumeName))
                {
                    _logger.LogWarning("Volume name is NULL in [{CatalogName} / {SchemaName}]", catalogName,
                        schemaName);
                    continue;
                }

                _logger.LogInformation("Loading Volume Linage [{CatalogName} / {SchemaName} / {TableName}]",
                    catalogName, schemaName, volumeName);
                try
                {
                    // https://docs.databricks.com/en/data-governance/unity-catalog/data-lineage.html#requirements
                    var tableLinageUrl =
                        GetUrl("{0}/api/2.0/lineage-tracking/table-lineage?table_name={1}", volumeFullName);
                    var tableLinageLoad = await SendRequest(client, tableLinageUrl, CancellationToken.None);

                    volumeObject.Add("lineage", tableLinageLoad);
                }
                catch (Exception e)
                {
                    _logger.LogInformation("Volume Linage Exception: {Message}", e.Message);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Properties are omitted from functions, so each entry carries only the base fields.
    /// </summary>
    private async Task<JToken> LoadFunctions(HttpClient client, string catalogName, string schemaName)
    {
        _logger.LogInformation("Loading Functions [{CatalogName} / {SchemaName}]", catalogName, schemaName);
        var url = GetUrl("{0}/api/2.1/unity-catalog/functions?catalog_name={1}&schema_name={2}&omit_properties=true",
            catalogName, schemaName);

        return await SendRequest(client, url, CancellationToken.None);
    }

    /// <summary>
    /// The caller reads the registered_models array from this response.
    /// </summary>
    private async Task<JToken> LoadModels(HttpClient client, string catalogName, string schemaName)
    {
        _logger.LogInformation("Loading Models [{CatalogName} / {SchemaName}]", catalogName, schemaName);
        var url = GetUrl("{0}/api/2.1/unity-catalog/models?catalog_name={1}&schema_name={2}", catalogName, schemaName);

        return await SendRequest(client, url, CancellationToken.None);
    }

    /// <summary>
    /// Inserts ApiUrl as {0} and up to three parameters, then rewrites the result to https on the
    /// default port. An ApiUrl written with http and an explicit port therefore still yields an
    /// https URL without that port.
    /// </summary>
    private string GetUrl(string api, string? param1 = null, string? param2 = null, string? param3 = null)
    {
        var builder = new UriBuilder(string.Format(api, _connectionOptions.ApiUrl, param1, param2, param3))
        {
            Scheme = Uri.UriSchemeHttps,
            Port = -1,
        };
        return builder.Uri.AbsoluteUri;
    }
}
