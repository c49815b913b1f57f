/*
 * Collects Microsoft Fabric and Power BI metadata for ingestion and streams it out as keyed JSON
 * tokens. FetchProviderSpecific drives a run: it first passes through the GetQueryResult stream,
 * then lists workspaces through the admin groups API and enriches each one with report pages,
 * refresh schedules and analytic-server model data. It yields each workspace and then walks the
 * lineage items of each workspace. Power BI REST calls made with SendClientRequest get a bearer
 * token on every attempt and wait out 429 responses. One shared token provider supplies tokens:
 * the Power BI scope is used here, and the Fabric scope is used by the authenticated
 * _clientFabric.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Azure;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.AnalyticalServerData;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;
using Torlatro.Ingestion.Core.Provider.Utils;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Services;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Microsoft.PowerBI.Api;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DatasetType = Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData.DatasetType;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider : IJsonQueryProvider
{
    public bool UseSystemJson { get; } = true;

    public const string Key = "core_microsoft_fabric";
    public const string Version = "1.0.0";

    private readonly ILogger<MicrosoftFabricProvider> _logger;
    private readonly SensitiveLoggingOptions? _sensitiveLogging;
    private readonly IIngestionLogger _ingestionLogger;
    private readonly ProviderIngestionLog _fabricLog;
    private readonly MicrosoftFabricAnalyticServerProvider _analyticServerProvider;
    private readonly MicrosoftFabricConnectionOptions _connectionConfiguration;
    private readonly MicrosoftFabricSettings _setting;
    private readonly HttpClient _client;

    /// <summary>
    /// Joined with commas into the expand argument of the admin groups call, so each returned
    /// workspace arrives with these nested collections; GetDataFromGroupsApi then iterates the
    /// reports and datasets among them.
    /// </summary>
    private readonly string[] _groupExpandOptions =
    [
        "reports",
        "dashboards",
        "datasets",
        "dataflows",
        "workbooks"
    ];
    private readonly ITimeService _timeService;

    /// <summary>
    /// Serves as the page size passed to the admin groups call and as the page size handed to the
    /// skip-based paging helper.
    /// </summary>
    private const int MaxWorkspacesCount = 5000;
    private const int MaxApplicationsCount = 5000;

    /// <summary>
    /// Time budget for consecutive 429 responses within one SendClientRequest call; each call
    /// starts its own measurement.
    /// </summary>
    private static readonly TimeSpan MaxThrottleRetryElapsed = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ScanCompletionTimeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ScanStatusPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Emptied at the start of every FetchProviderSpecific run so that item types from an earlier
    /// run do not carry over.
    /// </summary>
    private readonly HashSet<string> _scannedItemsTypes = new();

    private readonly MicrosoftFabricTokenProvider _tokenProvider;

    private readonly HashSet<string> _unsupportedDefinitionTypes = new(StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient _clientFabric;
    private IProxyHttpClientFactory ProxyHttpClientFactory { get; }
    /// <summary>
    /// Builds a new FabricLineageApi over the shared _client on every access; no instance is kept
    /// between uses here.
    /// </summary>
    private FabricLineageApi FabricLineageApi => new(_client);

    private const string PowerBiScope = "https://analysis.windows.net/powerbi/api/.default";
    private const string FabricScope = "https://api.fabric.microsoft.com/.default";
    private const string BaseApiUrl = "https://api.powerbi.com";
    private const string AdminApiUrl = $"{BaseApiUrl}/v1.0/myorg/admin";
    private const string FabricApi = "https://api.fabric.microsoft.com/v1";
    private const string Resource = "https://analysis.windows.net/powerbi/api";
    private const string SchemasEnabledLakehouseErrorCode = "UnsupportedOperationForSchemasEnabledLakehouse";
    private const string PrincipalTypeNotSupportedErrorCode = "PrincipalTypeNotSupported";

    /// <summary>
    /// Shared HttpClient specifically used for communication with OneLake.
    /// </summary>
    private static readonly HttpClient? OneLakeStorageClient;

    /// <summary>
    /// Two HTTP clients are built here. _client comes from the proxy factory and carries Power BI
    /// bearer tokens set per request, while _clientFabric wraps the same proxy settings in
    /// MicrosoftFabricAuthHandler for the Fabric scope. The token provider gets the client factory
    /// right after construction, before any code here requests a token.
    /// </summary>
    public MicrosoftFabricProvider(
        ILogger<MicrosoftFabricProvider> logger,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory clientFactory,
        MicrosoftFabricAnalyticServerProvider analyticServerProvider,
        MicrosoftFabricConnectionOptions connectionConfiguration,
        MicrosoftFabricSettings setting,
        ITimeService timeService,
        SensitiveLoggingOptions? sensitiveLogging = null)
    {
        _logger = logger;
        _sensitiveLogging = sensitiveLogging;
        _ingestionLogger = ingestionLogger;
        _fabricLog = new(ingestionLogger, logger, "Microsoft Fabric");
        _analyticServerProvider = analyticServerProvider;
        _connectionConfiguration = connectionConfiguration;
        _setting = setting;
        _timeService = timeService;
        ProxyHttpClientFactory = clientFactory;
        _client = clientFactory.GetClient(_connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort);
        _tokenProvider = new(_connectionConfiguration.ClientId, _connectionConfiguration.ClientSecret, _connectionConfiguration.TenantId,
            _connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort);
        _tokenProvider.ClientFactory = clientFactory;

        var proxyHandler = ProxyHttpClientFactory.GetHandler(_connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort);
        // disposeHandler is false, so disposing _clientFabric leaves the auth handler, and the
        // proxy handler beneath it, undisposed.
        _clientFabric = new HttpClient(new MicrosoftFabricAuthHandler(_tokenProvider, FabricScope, proxyHandler), false)
        {
            Timeout = ProviderHttpTimeouts.PerAttempt
        };
        _clientFabric.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Executes an arbitrary HTTP request.
    /// Adds authorizationheader.
    /// Cotain rate throttling for situations when the API responds with Too many requests.
    /// </summary>
    private async Task<HttpResponseMessage> SendClientRequest(Func<HttpRequestMessage> requestCreator)
    {
        // incremental grows by 5 after each 429 and lengthens the fallback wait to 60 s, then 65
        // s, then 70 s when no usable Retry-After header arrives. The stopwatch starts once per
        // call, so the 15-minute budget covers all retries of this one request.
        var incremental = 0;
        var throttleElapsed = Stopwatch.StartNew();
        while (true)
        {
            // A new message is built on every attempt because an HttpRequestMessage cannot be sent
            // twice, so the creator must return a fresh instance each time.
            var request = requestCreator();

            // handled requests manually because Api.PowerBi.Client is not very consistent.
            // because the Api is very inconsistent about the rate limiting,
            // we handle it manually here
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetPowerBiToken());

            // Inside the loop, we need to set those options again because the request message is newly created.
            request.Options.Set(LoggingRetryHttpHandler.RetryTooManyRequestsOption, false);

            // We want to log a warning for any non-success response This does not include 429 responses 
            // Since we want to suppress logging for 429 response.
            // we log EnsureSuccessStatusCode failures with a higher severity -> Warning
            request.Options.Set(LoggingRetryHttpHandler.NonSuccessLogLevelOption, LogLevel.Debug);

            // Sent on the shared proxy client. Any status other than 429 is checked at once, so
            // callers only receive a success response or an exception.
            var response = await _client.SendAsync(request);

            if (response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                await response.EnsureSuccessOrThrowAsync("Microsoft Fabric", _logger, _sensitiveLogging);
                return response;
            }

            _logger.Log(LogLevel.Debug, "Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                response.StatusCode, response.ReasonPhrase, request.RequestUri?.ToString());

            // The budget is checked only after a 429 and before waiting, so a call can run past 15
            // minutes by up to one delay. At 14.5 minutes elapsed, another wait of 60 seconds or
            // more still happens before the next check.
            if (throttleElapsed.Elapsed >= MaxThrottleRetryElapsed)
            {
                throw new TimeoutException(
                    $"Microsoft Fabric API kept returning 429 (Too Many Requests) for longer than {MaxThrottleRetryElapsed.TotalMinutes} minutes; aborting.");
            }

            // This api is rate limited, when value is not inside retryAfter header, we default to 60 seconds 
            // According to the documentation, there should not be any headers provided (sill, they sometimes are)
            var delay = TimeSpan.FromSeconds(60 + incremental);

            // A parsable Retry-After value replaces the fallback; when TryParseDelay returns null,
            // the 60 + incremental value stays.
            if (response.Headers.TryGetValues("Retry-After", out var retryAfterValues))
            {
                delay = RetryAfterUtil.TryParseDelay(retryAfterValues, _timeService.GetOffsetNow(), incremental) ?? delay;
            }

            _logger.Log(LogLevel.Information,
                "Waiting {DelayTotalSeconds} due to receiving {ResponseStatusCode} response from Microsoft Fabric api",
                delay.TotalSeconds, response.StatusCode);

            await Task.Delay(delay);

            // Reached only after a throttled attempt; a response other than 429 returns or throws
            // before this point.
            incremental += 5;
        }
    }

    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        yield return new JObject();
    }

    /// <summary>
    /// Asks the token provider for the Power BI scope on each call; SendClientRequest calls this on
    /// every attempt, including after a long throttle wait.
    /// </summary>
    private Task<string?> GetPowerBiToken()
    {
        return _tokenProvider.GetTokenAsync(PowerBiScope);
    }

    /// <summary>
    /// Creates an PowerBIClient instance.
    /// </summary>
    private async Task<PowerBIClient> CreatePowerBiClient()
    {
        // The client is built on the shared _client, so its calls use the same proxy settings as
        // the manual requests.
        var token = await GetPowerBiToken();
        return MicrosoftFabricClientFactory.Create(new Uri(BaseApiUrl), token, _client);
    }

    /// <summary>
    /// Establish Microsoft Fabric connection to request data from Api through PbiClient
    /// </summary>
    private async Task Initialize(bool logError = true)
    {
        if (!string.IsNullOrWhiteSpace(_connectionConfiguration.ProxyHost))
        {
            _logger.Log(LogLevel.Debug, "Using Proxy [{@ProxyHost}:{@ProxyPort}]", _connectionConfiguration.ProxyHost,
                _connectionConfiguration.ProxyPort);
        }

        // Only a client build is attempted. Success means a Power BI token was obtained and a
        // client could be constructed; the client itself is discarded.
        try
        {
            await CreatePowerBiClient();
        }
        catch (Exception e)
        {
            if (logError)
            {
                _logger.Log(LogLevel.Warning, e,
                    "Cannot establish connection to Microsoft Fabric Cloud [{@BaseApiUrl}]: {@Message}", BaseApiUrl,
                    e.Message);
                await _ingestionLogger.Log(SeverityEnum.Error,
                    IngestionLog.Error(e, "Microsoft Fabric"));
            }

            // The exception is rethrown whether or not it was logged, so logError only controls
            // reporting, not failure.
            throw;
        }
    }

    /// <summary>
    /// Wraps a name as an OData string literal and doubles any embedded quote, so Sales's becomes
    /// 'Sales''s'. Without the doubling, a quote in a workspace name would end the literal early.
    /// </summary>
    private static string ToODataStringLiteral(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Retrieves all relevant workspaces
    /// </summary>
    /// <param name="configurationFilter">User provided filters. Used to filter which workspaces to retrieve from the Microsoft Fabric Api.</param>
    private async Task<IReadOnlyList<AdminGroup>> GetWorkspaces(MicrosoftFabricSettings configurationFilter)
    {
        // The filter always starts by restricting results to workspaces; every further clause is
        // appended with and.
        var filter = "type eq 'Workspace'";

        // IncludedWorkspaces is exclusive. Combined with an exclusion list or either name pattern,
        // the call fails before any request is sent.
        if (configurationFilter.IncludedWorkspaces.Any() && (configurationFilter.ExcludedWorkspaces.Any() ||
                                                             !string.IsNullOrEmpty(configurationFilter
                                                                 .WorkspaceFilterExpression) ||
                                                             !string.IsNullOrEmpty(configurationFilter
                                                                 .WorkspaceFilterRegularExpression)))
        {
            throw new ArgumentException(
                "Cannot filter when you explicitly set IncludedWorkspaces. Choose either IncludedWorkspaces or other filtering options (ExcludedWorkspaces, WorkspaceFilterExpression, WorkspaceFilterRegularExpression)");
        }

        if (configurationFilter.ExcludedWorkspaces.Any())
        {
            var excludedNames = configurationFilter.ExcludedWorkspaces
                .Select(ToODataStringLiteral)
                .ToList();
            // Exclusions must all hold, so they are joined with and: [A, B] yields type eq
            // 'Workspace' and (name ne 'A' and name ne 'B').
            var excludedFilter = string.Join(" and ", excludedNames.Select(x => $"name ne {x}"));
            filter += $" and ({excludedFilter})";
        }

        if (configurationFilter.IncludedWorkspaces.Any())
        {
            var includedNames = configurationFilter.IncludedWorkspaces
                .Select(ToODataStringLiteral)
                .ToList();
            // Inclusions are alternatives joined with or, so [A, B] yields an extra clause of and
            // (name eq 'A' or name eq 'B'). The parentheses keep the or from escaping the type
            // clause.
            var includedFilter = string.Join(" or ", includedNames.Select(x => $"name eq {x}"));
            filter += $" and ({includedFilter})";
        }

        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceTypes))
        {
            // A WorkspaceTypes value other than Standard or Premium adds no capacity clause, so
            // workspaces on any capacity are returned.
            if (configurationFilter.WorkspaceTypes == MicrosoftFabricWorkspaceType.Standard)
            {
                filter += " and isOnDedicatedCapacity eq false";
            }
            else if (configurationFilter.WorkspaceTypes == MicrosoftFabricWorkspaceType.Premium)
            {
                filter += " and isOnDedicatedCapacity eq true";
            }
        }

        var powerBiClient = await CreatePowerBiClient();

        // Pages are requested with a skip offset and up to MaxWorkspacesCount items each. The
        // server-side filter and expand options are the same for every page.
        var allWorkspaces = await MicrosoftFabricApiHelper.FetchSkipPagedAsync<AdminGroup>("groups", MaxWorkspacesCount, async (skip) => (await powerBiClient.Groups.GetGroupsAsAdminAsync(
                MaxWorkspacesCount,
                string.Join(",", _groupExpandOptions),
                filter,
                skip))
                .Value.Value.ToList()
        , _fabricLog);

        // Pattern filters run client-side on the fetched list after paging. When both are set,
        // both apply, so a workspace must match the SQL-like expression and the regular
        // expression.
        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceFilterExpression))
        {
            var sqlLike = TenantPattern.CompileSqlLike(configurationFilter.WorkspaceFilterExpression);
            allWorkspaces = allWorkspaces.Where(x => sqlLike.IsMatch(x.Name)).ToList();
        }

        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceFilterRegularExpression))
        {
            var regEx = TenantPattern.Compile(configurationFilter.WorkspaceFilterRegularExpression);
            allWorkspaces = allWorkspaces.Where(x => regEx.IsMatch(x.Name)).ToList();
        }

        return allWorkspaces;
    }

    /// <summary>
    /// Private Method for fetching all data through Microsoft Fabric Api
    /// </summary>
    private async Task<JObject> GetDataFromGroupsApi(IReadOnlyList<AdminGroup> groups)
    {
        _logger.Log(LogLevel.Debug, "Received {@GroupCount} groups (workspaces)", groups.Count);

        // One token is fetched for the whole batch and set on each request. SendClientRequest
        // still replaces the Authorization header with its own token on every attempt.
        var token = await GetPowerBiToken();
        var authHeader = new AuthenticationHeaderValue("Bearer", token);
        // The anonymous wrapper serialises to an object with a workspaces array, which
        // FetchProviderSpecific reads by that key.
        var jsonResult = new { workspaces = new List<WorkspaceWithMetadata>() };
        var workspaces = groups
            .Select(x => new WorkspaceWithMetadata(x))
            .ToList();

        foreach (var workspace in workspaces)
        {
            _logger.Log(LogLevel.Debug, "Processing workspace [{@WorkspaceName}]", workspace.Name);
            // ideally we would have been able to use the clientFabric by resolving the scans.
            // ascans have a jsonlline response type, which is simply not supported by clientFabric
            // because the scan won't be attached to the service-accounts workspace, we are unable to grant permissions to do the scan endpoint
            // that is why we are using PowerBi scopes here

            try
            {
                _logger.Log(LogLevel.Debug, "Getting pages");

                // The whole report loop sits in one try. A failure on one report therefore skips
                // page loading for the remaining reports of this workspace, while refresh
                // schedules and analytics are still attempted.
                foreach (var report in workspace.Reports)
                {
                    _logger.Log(LogLevel.Debug, "{@ReportName} - pages", report.Name);
                    var url = new Uri(AdminApiUrl + $"/reports/{report.Id}/pages");

                    var response = await SendClientRequest(() => new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = url,
                        Headers = { Authorization = authHeader }
                    });

                    _logger.Log(LogLevel.Debug, "Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                        response.StatusCode,
                        response.ReasonPhrase, url.AbsoluteUri);

                    var r = await response.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(r))
                    {
                        // Only the value array of the response becomes the page list; an empty
                        // body leaves Pages as it was.
                        report.Pages = JObject.Parse(r)["value"]?.ToObject<List<PageInstance>>();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warning, e, "Get report pages error: {@ExceptionMessage}", e.Message);
                await _ingestionLogger.Log(SeverityEnum.Warning,
                    IngestionLog.Error(e, "Microsoft Fabric"));
            }

            // merge dataset refresh schedule details
            if (_setting.LoadDatasetRefreshSchedule)
            {
                _logger.Log(LogLevel.Debug, "Getting refreshSchedule");

                try
                {
                    // As with pages, one failing dataset ends schedule loading for the rest of
                    // this workspace's datasets.
                    foreach (var dataset in workspace.Datasets)
                    {
                        _logger.Log(LogLevel.Debug, "{@DatasetName} - refreshSchedule", dataset.Name);
                        var url = new Uri(AdminApiUrl + "/datasets/" + dataset.Id + "/refreshSchedule");

                        var response = await SendClientRequest(() => new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = url,
                            Headers = { Authorization = authHeader }
                        });

                        _logger.Log(LogLevel.Debug, "Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}", response.StatusCode,
                            response.ReasonPhrase, url.AbsoluteUri);

                        var r = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(r))
                        {
                            // Here the whole body, not a value property, is mapped to the
                            // schedule.
                            dataset.RefreshSchedule = JObject.Parse(r).ToObject<RefreshScheduleInstance>();
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Warning, e, "Get dataset schedule error: {@ExceptionMessage}", e.Message);
                    await _ingestionLogger.Log(SeverityEnum.Warning,
                        IngestionLog.Error(e, "Microsoft Fabric"));
                }
            }

            // merge analytics data of dataset
            if (workspace.IsOnDedicatedCapacity != null && (bool)workspace.IsOnDedicatedCapacity && workspace.State != MicrosoftFabricWorkspaceState.Deleted && _setting.UsePowerBiAnalyticServer)
            {
                // Model data comes from the analytic server only for workspaces on dedicated
                // capacity that are not deleted, and only when UsePowerBiAnalyticServer is set.
                // The connection uses the user and password from the connection options, not the
                // client secret.
                try
                {
                    _logger.Log(LogLevel.Debug, "Getting data from analytic");
                    _analyticServerProvider.ConnectToWorkspace(workspace.Name, _connectionConfiguration.User,
                        _connectionConfiguration.Password);
                    var analyticServerDataset = await _analyticServerProvider.GetTomJsons();
                    _logger.Log(LogLevel.Debug, "Fetched analytic JSON");

                    for (int i = 0; i < workspace.Datasets.Count; i++)
                    {
                        var dataset = workspace.Datasets[i];

                        // Datasets are matched by Id. A dataset with no analytic counterpart stays
                        // unchanged, and entries are replaced by index so the order of the list is
                        // kept.
                        var analyticsItem = analyticServerDataset.FirstOrDefault(x => x.Id == dataset.Id);
                        if (analyticsItem != null)
                        {
                            var mergedObjects = JsonHelper.MergeJObjects([(JObject)JToken.FromObject(analyticsItem), (JObject)JToken.FromObject(dataset)])!;
                            var mergedDataset = mergedObjects.ToObject<DatasetWithMetadata>();
                            // If the merged object cannot be read back as a dataset, the original
                            // entry stays.
                            if (mergedDataset != null)
                            {
                                workspace.Datasets[i] = mergedDataset;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Analytic failures go only to the application log; page and schedule failures
                    // are also sent to the ingestion log.
                    _logger.Log(LogLevel.Warning, "Error in get analytics: {@ExceptionMessage}", e.Message);
                }
            }

            jsonResult.workspaces.Add(workspace);
            _logger.Log(LogLevel.Debug, "Fetched metadata for workspace [{@WorkspaceName}] done",
                workspace.Name);

            // Only when LogResponses is set, the serialised workspace is logged after passing
            // through SecretJsonMasker.
            if (_setting.LogResponses)
            {
                var json = JsonConvert.SerializeObject(workspace, Formatting.Indented);
                _logger.Log(LogLevel.Debug, "Workspace response json: {ResponseJson}", SecretJsonMasker.MaskSecrets(json));
            }
        }

        return (JObject)JToken.FromObject(jsonResult);
    }

    // the ProviderSpecific part of the provider; This is where we call the FabricApi for other sources
    public async IAsyncEnumerable<(string key, JToken content)> FetchProviderSpecific()
    {
        // This might cause issues since this is not the actual workspace state in the provider
        // but as text in the definition
        _scannedItemsTypes.Clear();

        // The full scan: the Power BI scan result, then the Fabric items, workspaces and the
        // content of each workspace.
        await foreach (var result in GetQueryResult())
        {
            yield return result;
        }

        // The filtered workspace list is used twice: once for the workspace tokens and again for
        // the lineage pass below.
        var workspaces = await GetWorkspaces(_setting);
        var jtoken = await GetDataFromGroupsApi(workspaces);

        var i = 0;
        // Keys are positional: the first workspace is yielded as workspace-0, the next as
        // workspace-1, in the order the groups API returned them after filtering.
        foreach (var jObject in jtoken["workspaces"]!)
        {
            yield return ("workspace-" + i++, jObject);
        }

        // One lineage processor serves every workspace in this run, and its Get result is read
        // after each workspace's items are processed.
        var fabricLineageProcessor = new MicrosoftFabricLineage();
        foreach (var workspace in workspaces)
        {
            // Checked inside the loop, so with UseLineAge off the first iteration exits and no
            // lineage call is made.
            if (!_setting.UseLineAge)
            {
                break;
            }

            // Only admin workspaces, app workspaces and workspaces with no type reach the lineage
            // API; any other type is skipped.
            if (workspace.Type is not (MicrosoftFabricWorkspaceType.AdminWorkspace or MicrosoftFabricWorkspaceType.AppWorkspace or null))
            {
                continue;
            }

            _logger.Log(LogLevel.Warning, "Loading lineage items");
            // The Fabric admin items endpoint is called on the shared client with a Power BI scope
            // token, not through _clientFabric.
            var lineageItems = await FabricLineageApi.GetLineageItemsInWorkspace(new Uri($"{FabricApi}/admin/workspaces/{workspace.Id}/items"), await GetPowerBiToken(), _logger);

            foreach (var lineageItem in lineageItems)
            {
                _logger.Log(LogLevel.Warning, "Loading valid lineage item");
                // Items without an Id are skipped, as is any type other than lineage table, SQL
                // endpoint or mounted warehouse.
                if (lineageItem is not { Id: not null, Type: MicrosoftFabricLineageItemType.LineageTable or MicrosoftFabricLineageItemType.SqlEndpoint or MicrosoftFabricLineageItemType.MountedWarehouse } || lineageItem.Type is null)
                {
                    continue;
                }

                // Results are buffered in a list because C# does not allow yield return inside a
                // try block that has a catch. A failed fetch yields nothing for that item, and
                // processing moves on to the next item.
                var dataflowResults = new List<(string key, JObject content)>();
                try
                {
                    _logger.Log(LogLevel.Warning, "Begin dataflow fetch");
                    // workspace.Id is dereferenced with null-forgiving operators, so a workspace
                    // that reaches this point is expected to carry an Id.
                    var dataflows = await MicrosoftFabricToProtoDataLineage.GetDataflowsFromLineageItem(lineageItem, workspace.Id!.Value!, _client, _logger, fabricLineageProcessor);
                    foreach (var (key, dataflow) in dataflows)
                    {
                        dataflowResults.Add((key, JObject.FromObject(dataflow)));
                    }

                    _logger.Log(LogLevel.Warning, "End dataflow fetch");
                }
                catch (Exception e)
                {
                    _logger.Log(LogLevel.Warning, "Receiving dataflow information threw error: [{ExceptionMessage}]", e.Message);
                    _logger.Log(LogLevel.Warning, "Skipping ProtoDataFlow for this lineage item");
                }

                foreach (var (key, content) in dataflowResults)
                {
                    yield return (key, content);
                }
            }

            var preProcessedItems = fabricLineageProcessor.Get();
            foreach (var (nodeId, preProcessedItem) in preProcessedItems)
            {
                // Each preprocessed node is resolved against the workspace id passed as a string.
                // A null result is logged and skipped, not yielded.
                var dataPreProcessedItem = await MicrosoftFabricToProtoDataLineage.GetDataFromTwoPointBlob(preProcessedItem, workspace.Id!.Value!.ToString(), _client, _logger);
                if (dataPreProcessedItem == null)
                {
                    _logger.Log(LogLevel.Warning, "Preprocessed item [{PreProcessedItemName}] at Lineage node [{NodeName}] has no data", preProcessedItem.Item.DisplayName, nodeId);
                    continue;
                }

                dataPreProcessedItem!.NodeId = nodeId;
                // Keys append -PreProcessedItem to the node id, so node n1 is yielded as
                // n1-PreProcessedItem.
                yield return (nodeId + "-PreProcessedItem", JObject.FromObject(dataPreProcessedItem));
            }
        }
    }
}
