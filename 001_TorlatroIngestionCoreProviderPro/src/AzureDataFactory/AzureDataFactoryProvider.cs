/*
 * Reads Azure Data Factory metadata from the Azure Resource Manager REST API and streams each
 * factory as one JSON record. FetchData stamps the ingestion start time, builds an HttpClient
 * carrying a client-credential bearer token, lists factories (narrowed to the configured names
 * when any are set) and checks that every configured factory was found. For each factory,
 * ProcessFactory fills ten collections in sequence: GetEntity pages GET results through nextLink,
 * and GetContinuationEntity pages POST queries through continuationToken inside a time window.
 * Every paged request goes through the shared Polly retry policy. _ingestionStartTime is shared
 * state: FetchData must set it before any run query reads it as the window's upper bound.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Azure.Core;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Timeout;

namespace Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;

/// <summary>
/// Stateful per enumeration: _ingestionStartTime is overwritten each time FetchData starts, so one
/// instance should not be enumerated concurrently.
/// </summary>
public sealed class AzureDataFactoryProvider : IJsonProvider
{
    /// <summary>
    /// Provider identifier; the records FetchData yields use the longer key
    /// "core_azure_data_factory_factory_api".
    /// </summary>
    public const string Key = "core_azure_data_factory";
    public const string Version = "1.0.0";

    /// <summary>
    /// Maximum pagination iterations per entity (continuation tokens / nextLink).
    /// Bounds an unbounded loop caused by a misbehaving ARM response.
    /// </summary>
    private const int MaxPaginationPages = 10_000;

    /// <summary>
    /// Upper bound for an upstream error body included in a thrown exception.
    /// Guards against logging arbitrarily large responses.
    /// </summary>
    private const int MaxErrorBodyLength = 2000;

    private readonly ILogger<AzureDataFactoryProvider> _logger;
    private readonly AzureDataFactoryConnectionOptions _connectionOptions;
    /// <summary>
    /// Raw settings; the Factories list is also indexed into _factorySettings, and an empty list
    /// means no factory filter and no existence check.
    /// </summary>
    private readonly AzureDataFactorySettings _setting;
    private readonly IProxyHttpClientFactory _clientFactory;
    private readonly IIngestionLogger _ingestionLogger;
    private readonly ITimeService _timeService;
    private readonly QueryProvider _queryProvider;
    /// <summary>
    /// Shared by every paged request in GetFactories, GetEntity and GetContinuationEntity;
    /// TestConnection bypasses it.
    /// </summary>
    private readonly AsyncPolicy _policy;
    /// <summary>
    /// Keyed by factory name, case-insensitive, so "Sales" in settings matches a factory named
    /// "sales".
    /// </summary>
    private readonly Dictionary<string, AzureDataFactorySetting> _factorySettings;

    // Populated when ingestion of data starts - not on construction.
    // Stored as UTC.
    private DateTime _ingestionStartTime;


    public AzureDataFactoryProvider(
        AzureDataFactoryConnectionOptions connectionOptions,
        AzureDataFactorySettings setting,
        ILogger<AzureDataFactoryProvider> logger,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory clientFactory,
        ITimeService timeService)
    {
        _connectionOptions = connectionOptions;
        _setting = setting;
        _ingestionLogger = ingestionLogger;
        _logger = logger;
        _clientFactory = clientFactory;
        _timeService = timeService;

        _queryProvider = new QueryProvider(_connectionOptions.SubscriptionId);
        // ToDictionary throws ArgumentException if two entries share a name, including names that
        // differ only in letter case, so duplicated settings fail at construction.
        _factorySettings = _setting.Factories.ToDictionary(x => x.Factory, x => x, StringComparer.OrdinalIgnoreCase);

        // 3 retries on any exception with exponential back-off (2s, 4s, 8s).
        _policy = Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(
                retryCount: 3,
                sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
    }

    /// <summary>
    /// As an async iterator nothing runs until enumeration starts. A factory is yielded only after
    /// all ten of its fetches finish, and any exception ends the stream after the earlier factories
    /// were already yielded.
    /// </summary>
    public async IAsyncEnumerable<(string Key, JToken Data)> FetchData()
    {
        // Must precede every request: ProcessFactory derives the history start from it and
        // GetContinuationEntity sends it as lastUpdatedBefore on every page.
        _ingestionStartTime = _timeService.GetUtcNow();

        using var httpClient = await PrepareHttpClient();
        var factories = await GetFactories(httpClient);

        if (factories.Count == 0)
        {
            // With settings naming factories and none found, this throws rather than returning, so
            // the warning below is reached only when no factories are configured.
            AssertFactories(factories, _setting.Factories);
            _logger.LogWarning("No factories found");
            yield break;
        }

        // camelCase names with nulls dropped, so collections left null (for example when
        // ProcessFactory rejects a factory id) are omitted from the record.
        var jsonSerializer = JsonSerializer.Create(
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None,
                ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver()
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                }
            }
        );

        // Runs before any per-factory request, so a missing configured factory aborts the run
        // before any data is fetched.
        AssertFactories(factories, _setting.Factories);

        foreach (var factory in factories)
        {
            await ProcessFactory(factory, httpClient);
            yield return ("core_azure_data_factory_factory_api", JToken.FromObject(factory, jsonSerializer));
        }

    }

    /// <summary>
    /// Does nothing when settings are empty. Otherwise it compares names case-insensitively, logs
    /// every configured name with no match, and throws one exception naming all of them.
    /// </summary>
    private void AssertFactories(IReadOnlyCollection<FactoryVm> factories, IReadOnlyCollection<AzureDataFactorySetting> setting)
    {
        if (setting.Count == 0)
            return;

        var missingFactories = setting.Where(s => !factories.Any(f => s.Factory.Equals(f.Name, StringComparison.OrdinalIgnoreCase))).ToList();

        if (missingFactories.Count > 0)
        {
            _logger.LogWarning("Factories '{Join}' in the data source settings are not found in Azure Data Factory", string.Join(", ", missingFactories.Select(x => x.Factory)));
            throw new Exception($"Factories '{string.Join(", ", missingFactories.Select(x => x.Factory))}' in the data source settings are not found in Azure Data Factory");
        }
    }

    /// <summary>
    /// Fills the factory's collections in place; the caller yields the same object afterwards.
    /// </summary>
    private async Task ProcessFactory(FactoryVm factoryVm, HttpClient httpClient)
    {
        // An ARM id such as "/subscriptions/S/resourceGroups/RG/providers/..." splits, with empty
        // entries removed, into ["subscriptions", "S", "resourceGroups", "RG", ...], so index 3 is
        // the resource group.
        var factoryIds = factoryVm.Id?.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // A null or short id is only logged; the factory is still yielded with its collections
        // unset.
        if (factoryIds is null || factoryIds.Length < 4)
        {
            _logger.LogWarning("Invalid factory id: {FactoryId}", factoryVm.Id);
            return;
        }

        var resourceGroupName = factoryIds[3];
        // Factories without a settings entry get 2 days of run history.
        var days = _factorySettings.GetValueOrDefault(factoryVm.Name)?.Options.RunsHistoryInDays ?? 2;
        // .Date truncates to midnight: a start at 15:30 UTC on day D with 2 days gives midnight of
        // D-2, so the window spans about 2.6 days.
        var historyStartTime = _ingestionStartTime.AddDays(-days).Date;

        // Sequential awaits; an exception in any fetch skips the remaining ones and propagates out
        // of FetchData.
        await GetPipelines(factoryVm, resourceGroupName, httpClient);
        await GetCredentials(factoryVm, resourceGroupName, httpClient);
        await GetDatasets(factoryVm, resourceGroupName, httpClient);
        await GetDataflows(factoryVm, resourceGroupName, httpClient);
        await GetGlobalParameters(factoryVm, resourceGroupName, httpClient);
        await GetIntegrationRuntimes(factoryVm, resourceGroupName, httpClient);
        await GetLinkedServices(factoryVm, resourceGroupName, httpClient);
        await GetTriggers(factoryVm, resourceGroupName, httpClient);
        await GetTriggerRuns(factoryVm, resourceGroupName, httpClient, historyStartTime);
        await GetPipelineRuns(factoryVm, resourceGroupName, httpClient, historyStartTime);
    }

    private async Task GetPipelines(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.Pipelines(resourceGroupName, factoryVm.Name);
        factoryVm.Pipelines = await GetEntity<JObject>(httpClient, url, "Pipelines");
    }

    private async Task GetCredentials(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.Credentials(resourceGroupName, factoryVm.Name);
        factoryVm.Credentials = await GetEntity<JObject>(httpClient, url, "Credentials");
    }

    private async Task GetDatasets(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.Datasets(resourceGroupName, factoryVm.Name);
        factoryVm.Datasets = await GetEntity<JObject>(httpClient, url, "Datasets");
    }

    private async Task GetDataflows(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.Dataflows(resourceGroupName, factoryVm.Name);
        factoryVm.Dataflows = await GetEntity<JObject>(httpClient, url, "Dataflows");
    }

    private async Task GetGlobalParameters(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.GlobalParameters(resourceGroupName, factoryVm.Name);
        factoryVm.GlobalParameters = await GetEntity<JObject>(httpClient, url, "GlobalParameters");
    }

    private async Task GetIntegrationRuntimes(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.IntegrationRuntimes(resourceGroupName, factoryVm.Name);
        factoryVm.IntegrationRuntimes = await GetEntity<JObject>(httpClient, url, "IntegrationRuntimes");
    }

    private async Task GetLinkedServices(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.LinkedServices(resourceGroupName, factoryVm.Name);
        factoryVm.LinkedServices = await GetEntity<JObject>(httpClient, url, "LinkedServices");
    }

    private async Task GetTriggers(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient)
    {
        var url = _queryProvider.Triggers(resourceGroupName, factoryVm.Name);
        factoryVm.Triggers = await GetEntity<JObject>(httpClient, url, "Triggers");
    }

    /// <summary>
    /// The DateTime passed in is the history start and becomes lastUpdatedAfter in the query body;
    /// the upper bound always comes from _ingestionStartTime.
    /// </summary>
    private async Task GetTriggerRuns(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient, DateTime endTime)
    {
        var url = _queryProvider.TriggerRuns(resourceGroupName, factoryVm.Name);
        factoryVm.TriggerRuns = await GetContinuationEntity<JObject>(httpClient, url, "TriggerRuns", endTime);
    }

    private async Task GetPipelineRuns(FactoryVm factoryVm, string resourceGroupName, HttpClient httpClient, DateTime endTime)
    {
        var url = _queryProvider.PipelineRuns(resourceGroupName, factoryVm.Name);
        factoryVm.PipelineRuns = await GetContinuationEntity<JObject>(httpClient, url, "PipelineRuns", endTime);
    }

    /// <summary>
    /// Issues GETs and appends each page's "value" array, treating a missing array as an empty
    /// page, until a response lacks the nextLink property. The first URL carries the api-version
    /// query, and later pages use nextLink exactly as returned.
    /// </summary>
    private async Task<List<T>> GetEntity<T>(HttpClient httpClient, string url, string entity)
    {
        var result = new List<T>();
        var localUrl = url;

        for (var page = 0; page < MaxPaginationPages; page++)
        {
            // The policy retries only thrown exceptions such as network failures; a non-success
            // status returns normally and is not retried.
            var response = await CallHttpClient(() => httpClient.GetAsync(localUrl));

            if (!response.IsSuccessStatusCode)
            {
                // Thrown outside the retry policy, so an HTTP error status fails the whole fetch
                // at once.
                throw new Exception($"Failed to get {entity}. Status: {response.StatusCode}, {response.ReasonPhrase}; {await ReadErrorBodyAsync(response)}");
            }

            var content = await response.Content.ReadAsStringAsync();
            var j = JToken.Parse(content);

            var list = j["value"]?.ToObject<List<T>>() ?? new List<T>();
            result.AddRange(list);

            if (j["nextLink"] is null)
            {
                return result;
            }

            // The next page's URL replaces the current one, so retries inside CallHttpClient
            // re-request the same page.
            localUrl = j["nextLink"]!.Value<string>()!;
        }

        throw new Exception($"Pagination for {entity} exceeded {MaxPaginationPages} pages; aborting to avoid an unbounded loop.");
    }

    /// <summary>
    /// Sends the same lastUpdatedAfter and lastUpdatedBefore window on every page, changing only
    /// the continuation token, so the result set stays bounded by the window fixed at ingestion
    /// start.
    /// </summary>
    private async Task<List<T>> GetContinuationEntity<T>(HttpClient httpClient, string url, string entity, DateTime startTime)
    {
        var result = new List<T>();
        string? continuationToken = null;

        for (var page = 0; page < MaxPaginationPages; page++)
        {
            // The first page sends a null token.
            Input input = new()
            {
                LastUpdatedAfter = startTime,
                LastUpdatedBefore = _ingestionStartTime,
                ContinuationToken = continuationToken
            };

            // The body is created inside the lambda, so each retry attempt sends a newly built
            // request content rather than reusing the previous one.
            var response = await CallHttpClient(() => httpClient.PostAsync(url, JsonContent.Create(input)));

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to get {entity}. Status: {response.StatusCode}, {response.ReasonPhrase}; {await ReadErrorBodyAsync(response)}");
            }

            var content = await response.Content.ReadAsStringAsync();
            var j = JToken.Parse(content);

            var list = j["value"]?.ToObject<List<T>>() ?? new List<T>();

            result.AddRange(list);

            // A missing or null continuationToken property ends paging. Any other value is sent
            // back in the next request.
            if (j["continuationToken"] is null or { Type: JTokenType.Null })
            {
                return result;
            }

            continuationToken = j["continuationToken"]!.Value<string>();
        }

        throw new Exception($"Pagination for {entity} exceeded {MaxPaginationPages} pages; aborting to avoid an unbounded loop.");
    }

    /// <summary>
    /// Lists factories once, with no retry policy and no paging, and checks only the status code;
    /// token acquisition errors from PrepareHttpClient propagate as they are.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        var listUrl = _queryProvider.Factories();

        using var httpClient = await PrepareHttpClient();
        var listResponse = await httpClient.GetAsync(listUrl, ct);

        if (!listResponse.IsSuccessStatusCode)
        {
            throw new Exception($"Failed to connect to Azure Data Factory. Status: {listResponse.StatusCode}, {listResponse.ReasonPhrase}; {await ReadErrorBodyAsync(listResponse, ct)}");
        }
    }

    /// <summary>
    /// Filtering is applied per page, so a configured name appearing on any page is kept. With no
    /// settings every factory is kept, blank names included; otherwise blank or unlisted names are
    /// dropped.
    /// </summary>
    private async Task<IReadOnlyCollection<FactoryVm>> GetFactories(HttpClient httpClient)
    {
        var result = new List<FactoryVm>();
        var url = _queryProvider.Factories();

        for (var page = 0; page < MaxPaginationPages; page++)
        {
            var response = await CallHttpClient(() => httpClient.GetAsync(url));

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to get factories. Status: {response.StatusCode}; Content: {await ReadErrorBodyAsync(response)}");
            }

            var content = await response.Content.ReadAsStringAsync();
            var j = JToken.Parse(content);

            var factories = j["value"]?.ToObject<List<FactoryVm>>() ?? new List<FactoryVm>();

            if (_factorySettings.Count == 0)
            {
                result.AddRange(factories);
            }
            else
            {
                result.AddRange(factories.Where(x => !string.IsNullOrWhiteSpace(x.Name) && _factorySettings.ContainsKey(x.Name)));
            }

            if (j["nextLink"] is null)
            {
                return result;
            }

            url = j["nextLink"]!.Value<string>()!;
        }

        throw new Exception($"Pagination for factories exceeded {MaxPaginationPages} pages; aborting to avoid an unbounded loop.");
    }

    public int BatchSize => 100;

    /// <summary>
    /// With 3 retries a call is attempted at most 4 times, waiting 2, 4 and 8 seconds between
    /// attempts, so about 14 seconds of added delay before the last exception surfaces.
    /// </summary>
    private async Task<HttpResponseMessage> CallHttpClient(Func<Task<HttpResponseMessage>> func)
    {
        return await _policy.ExecuteAsync(func);
    }

    /// <summary>
    /// A 2000-character body is returned unchanged; a 2500-character body becomes its first 2000
    /// characters followed by the truncation marker.
    /// </summary>
    private static async Task<string> ReadErrorBodyAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        if (body.Length <= MaxErrorBodyLength)
        {
            return body;
        }
        return body.Substring(0, MaxErrorBodyLength) + "…(truncated)";
    }

    /// <summary>
    /// The token is fetched once and fixed in the default header, so every later request from this
    /// client reuses it without refresh. The caller owns the returned client and disposes it.
    /// </summary>
    private async Task<HttpClient> PrepareHttpClient()
    {
        // The same proxy-aware client carries both the token request and the management API calls.
        var httpClient = _clientFactory.GetClient(_connectionOptions.ProxyHost, _connectionOptions.ProxyPort);
        var token = await GetTokenWithServicePrincipal(httpClient);

        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        return httpClient;
    }

    /// <summary>
    /// Builds a new confidential client for each call, so no token cache carries over between
    /// calls. The authority is tenant-specific, and the true argument turns on authority
    /// validation. Failures from the token request propagate to the caller.
    /// </summary>
    private async Task<string> GetTokenWithServicePrincipal(HttpClient httpClient)
    {
        // Build app using the ConfidentialClientApplicationBuilder
        var authenticationResult = await ConfidentialClientApplicationBuilder.Create(_connectionOptions.ClientId)
            .WithClientSecret(_connectionOptions.ClientSecret)
            .WithAuthority(new Uri($"https://login.microsoftonline.com/{_connectionOptions.TenantId}"), true)
            .WithHttpClientFactory(new PowerBi.AzureHttpClientWithProxyFactory(httpClient))
            .Build()
            .AcquireTokenForClient(AzureDataFactoryConnectionOptions.Scopes)
            .ExecuteAsync();

        return authenticationResult.AccessToken;
    }

    /// <summary>
    /// Body for the queryPipelineRuns and queryTriggerRuns POST requests built by
    /// GetContinuationEntity.
    /// </summary>
    private class Input
    {
        [JsonProperty("lastUpdatedAfter")]
        public DateTime LastUpdatedAfter { get; init; }

        [JsonProperty("lastUpdatedBefore")]
        public DateTime LastUpdatedBefore { get; init; }

        [JsonProperty("continuationToken")]
        public string? ContinuationToken { get; init; }
    }

    /// <summary>
    /// Builds management endpoint URLs under one subscription fixed at construction. Resource group
    /// and factory names are inserted into the path exactly as given.
    /// </summary>
    private sealed class QueryProvider
    {
        /// <summary>
        /// Appended to every URL built here, so all endpoints share one API version.
        /// </summary>
        private const string ApiVersion = "api-version=2018-06-01";

        private readonly string _baseUrl;

        public QueryProvider(string subscriptionId)
        {
            var baseUrl = "https://management.azure.com";
            _baseUrl = $"{baseUrl}/subscriptions/{subscriptionId}";
        }

        /// <summary>
        /// Subscription-wide listing that GetFactories and TestConnection use; its results carry
        /// the ids from which ProcessFactory reads resource groups.
        /// </summary>
        public string Factories() => $"{_baseUrl}/providers/Microsoft.DataFactory/factories?{ApiVersion}";

        public string Pipelines(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/pipelines?{ApiVersion}";

        public string Credentials(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/credentials?{ApiVersion}";

        public string Datasets(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/datasets?{ApiVersion}";

        public string Dataflows(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/dataflows?{ApiVersion}";

        public string GlobalParameters(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/globalParameters?{ApiVersion}";

        public string IntegrationRuntimes(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/integrationRuntimes?{ApiVersion}";

        public string LinkedServices(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/linkedservices?{ApiVersion}";

        public string Triggers(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/triggers?{ApiVersion}";

        /// <summary>
        /// This and PipelineRuns are POST query endpoints paged through continuationToken, unlike
        /// the GET list endpoints above, which page through nextLink.
        /// </summary>
        public string TriggerRuns(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/queryTriggerRuns?{ApiVersion}";

        public string PipelineRuns(string resourceGroupName, string name) =>
            $"{_baseUrl}/resourceGroups/{resourceGroupName}/providers/Microsoft.DataFactory/factories/{name}/queryPipelineRuns?{ApiVersion}";
    }
}
