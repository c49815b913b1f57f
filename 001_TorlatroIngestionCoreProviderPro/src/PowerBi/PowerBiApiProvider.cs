/*
 * Collects metadata from a Power BI tenant and yields it as a single JSON message. FetchData lists
 * workspaces through the admin groups endpoint, using an OData filter built from settings. It then
 * starts two tasks that overlap: one adds report pages, refresh schedules and analytic-server
 * models to each workspace, and the other runs admin workspace scans. The scan document is merged
 * with the per-workspace data by id, and applications and gateways are attached to it. Every REST
 * call goes through SendClientRequest, which retries once on 401 with a new token kept in
 * _refreshedToken and waits out 429 responses up to a time limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model;
using Torlatro.Ingestion.Core.Provider.Utils;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.PowerBI.Api;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi;

/// <summary>
/// One instance holds one HttpClient and one lazily created token and SDK client pair, which
/// FetchData, GetOptions and the helper methods all share.
/// </summary>
public sealed class PowerBiApiProvider : IJsonProvider, IProvideOptions
{
    public const string Key = "core_power_bi";
    public const string Version = "1.0.0";
    /// <summary>
    /// Page size sent as $top when listing workspaces; a page shorter than this ends paging.
    /// </summary>
    private const int MaxWorkspacesCount = 5000;
    /// <summary>
    /// Page size for the apps listing, used the same way as MaxWorkspacesCount.
    /// </summary>
    private const int MaxApplicationsCount = 5000;
    /// <summary>
    /// Key paired with the single JSON document that FetchData yields.
    /// </summary>
    private const string MessageType = "core_power_bi_scan_result";
    private const string BaseApiUrl = "https://api.powerbi.com";
    private const string AdminApiUrl = "https://api.powerbi.com/v1.0/myorg/admin";
    /// <summary>
    /// Resource passed to the token request, so the token is issued for the Power BI API.
    /// </summary>
    private const string Resource = "https://analysis.windows.net/powerbi/api";

    private readonly ILogger<PowerBiApiProvider> _logger;
    private readonly SensitiveLoggingOptions? _sensitiveLogging;
    private readonly IIngestionLogger _ingestionLogger;
    private readonly PowerBiAnalyticServerProvider _analyticServerProvider;
    private readonly PowerBiProviderConnectionOptions _connectionConfiguration;
    private readonly PowerBiSettings _setting;
    private readonly HttpClient _client;
    private readonly ITimeService _timeService;
    /// <summary>
    /// Holds the token from the first Initialize call. After a 401, SendClientRequest overrides
    /// that token per request but never replaces this pair.
    /// </summary>
    private readonly Lazy<Task<(string token, PowerBIClient client)>> _connection;
    /// <summary>
    /// Null until some request gets a 401. After that, SendClientRequest puts it on every later
    /// request in place of the header the caller built. It is volatile because the two fetch tasks
    /// started in FetchData can overlap.
    /// </summary>
    private volatile string? _refreshedToken;

    public PowerBiApiProvider(
        ILogger<PowerBiApiProvider> logger,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory clientFactory,
        PowerBiAnalyticServerProvider analyticServerProvider,
        PowerBiProviderConnectionOptions connectionConfiguration,
        PowerBiSettings setting,
        ITimeService timeService,
        SensitiveLoggingOptions? sensitiveLogging = null)
    {
        _logger = logger;
        _sensitiveLogging = sensitiveLogging;
        _ingestionLogger = ingestionLogger;
        _analyticServerProvider = analyticServerProvider;
        _connectionConfiguration = connectionConfiguration;
        _setting = setting;
        _timeService = timeService;
        // This same client is handed to the token helper and the SDK client factory in Initialize,
        // so all traffic uses the configured proxy.
        _client = clientFactory.GetClient(_connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort);
        // The token and client are created once on first use and shared by every call, until a
        // request is rejected as unauthorized and a new token is fetched; a failure is cached in
        // the lazy task, so later awaits rethrow it.
        _connection = new Lazy<Task<(string, PowerBIClient)>>(async () => await Initialize());
    }

    /// <summary>
    /// Joined with commas into the expand argument of the groups request, so each AdminGroup
    /// arrives with these child lists filled in.
    /// </summary>
    private readonly string[] _groupExpandOptions =
    [
        "reports",
        "dashboards",
        "datasets",
        "dataflows",
        "workbooks"
    ];

    /// <summary>
    /// Bounds how long one SendClientRequest call keeps retrying 429 responses, measured from its
    /// first attempt.
    /// </summary>
    private static readonly TimeSpan MaxThrottleRetryElapsed = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Bounds the whole polling phase of GetModifiedDataFromScanApi, across all pending scans.
    /// </summary>
    private static readonly TimeSpan ScanCompletionTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Pause between polling rounds while any scan is still pending.
    /// </summary>
    private static readonly TimeSpan ScanStatusPollInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Yields exactly one item, or throws. The workspace list is fetched first because both
    /// enrichment passes depend on it.
    /// </summary>
    public async IAsyncEnumerable<(string Key, JToken Data)> FetchData()
    {
        var workspaces = await GetWorkspaces(_setting);

        // Both tasks start here, before either is awaited, so their requests interleave and share
        // the token state.
        var dataFromGroups = GetDataFromGroupsApi(workspaces);
        var modifiedData = GetModifiedDataFromScanApi(workspaces);
        var jsonResult = MergeJsonResults(await dataFromGroups, await modifiedData);

        // The merged value is the scan-side document, so it is null only when merging the scan
        // results produced nothing.
        if (jsonResult == null)
        {
            throw new ArgumentException("API result doesn't match schema");
        }

        // Attached after the merge, so applications and gateways are top-level properties beside
        // the scanned workspaces.
        jsonResult["applications"] = await GetApplications();
        jsonResult["gateways"] = await GetGateways();
        yield return (MessageType, jsonResult);
    }

    /// <summary>
    /// Gets a client-credentials token for the configured app and tenant, then builds the SDK
    /// client on the shared HttpClient. The lazy connection calls it once, and SendClientRequest
    /// calls it again after a 401 to get a fresh token. TestConnection passes logError false so a
    /// failed probe writes nothing to either log.
    /// </summary>
    private async Task<(string token, PowerBIClient client)> Initialize(bool logError = true)
    {
        if (!string.IsNullOrWhiteSpace(_connectionConfiguration.ProxyHost))
        {
            _logger.LogDebug("Using Proxy [{@ProxyHost}:{@ProxyPort}]", _connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort);
        }

        try
        {
            var accessToken = await AzureActiveDirectoryAuthentication.GetServiceProviderMsalAccessToken(
                _connectionConfiguration.ClientId,
                _connectionConfiguration.ClientSecret,
                _connectionConfiguration.TenantId,
                Resource,
                _connectionConfiguration.ProxyHost,
                _connectionConfiguration.ProxyPort,
                new AzureHttpClientWithProxyFactory(_client));

            var powerBiClientCredentials = PowerBiClientFactory.Create(new Uri(BaseApiUrl), accessToken, _client);
            return (accessToken, powerBiClientCredentials);
        }
        catch (Exception e)
        {
            // On failure with logging on, the warning goes to the local logger and an error entry
            // goes to the ingestion log.
            if (logError)
            {
                _logger.LogWarning(e, "Cannot establish connection to PowerBI Cloud [{@BaseApiUrl}]: {@Message}", BaseApiUrl, e.Message);

                await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "PowerBi"));
            }

            // Rethrows the original exception, so callers and the lazy task see the real cause.
            throw;
        }
    }

    /// <summary>
    /// Wraps a value in single quotes and doubles any inner quote, so a name cannot break the
    /// filter expression. Example: Sales'Q1 becomes 'Sales''Q1'.
    /// </summary>
    private static string ToODataStringLiteral(string value)
        => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Base filter shared by BuildWorkspaceFilter and GetOptions.
    /// </summary>
    internal static string WorkspaceOptionsFilter => "type eq 'Workspace'";

    /// <summary>
    /// Builds the server-side OData filter. Example: excluded A and B with the Premium type gives
    /// "type eq 'Workspace' and (name ne 'A' and name ne 'B') and isOnDedicatedCapacity eq true". A
    /// WorkspaceTypes value that matches neither known type adds nothing.
    /// </summary>
    internal static string BuildWorkspaceFilter(PowerBiSettings configurationFilter)
    {
        var filter = WorkspaceOptionsFilter;

        if (configurationFilter.IncludedWorkspaces.Any())
        {
            // IncludedWorkspaces cannot be combined with any other name filter. The SQL-like and
            // regex expressions are only checked here; GetWorkspaces applies them in memory.
            if (configurationFilter.ExcludedWorkspaces.Any() ||
                !string.IsNullOrEmpty(configurationFilter.WorkspaceFilterExpression) ||
                !string.IsNullOrEmpty(configurationFilter.WorkspaceFilterRegularExpression))
            {
                throw new ArgumentException(
                    "Cannot filter when you explicitly set IncludedWorkspaces. Choose either IncludedWorkspaces or other filtering options (ExcludedWorkspaces, WorkspaceFilterExpression, WorkspaceFilterRegularExpression)");
            }
        }

        if (configurationFilter.ExcludedWorkspaces.Any())
        {
            var excluded = configurationFilter.ExcludedWorkspaces.Select(ToODataStringLiteral).ToList();
            // Exclusions are joined with "and", so a workspace must differ from every excluded
            // name.
            var exclusionFilter = string.Join(" and ", excluded.Select(x => $"name ne {x}"));
            filter += $" and ({exclusionFilter})";
        }

        if (configurationFilter.IncludedWorkspaces.Any())
        {
            var included = configurationFilter.IncludedWorkspaces.Select(ToODataStringLiteral).ToList();
            // Inclusions are joined with "or", so any one listed name matches.
            var inclusionFilter = string.Join(" or ", included.Select(x => $"name eq {x}"));
            filter += $" and ({inclusionFilter})";
        }

        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceTypes))
        {
            if (configurationFilter.WorkspaceTypes == PowerBiWorkspaceType.Standard)
            {
                filter += " and isOnDedicatedCapacity eq false";
            }
            else if (configurationFilter.WorkspaceTypes == PowerBiWorkspaceType.Premium)
            {
                filter += " and isOnDedicatedCapacity eq true";
            }
        }

        return filter;
    }

    /// <summary>
    /// Pages through all matching workspaces, then narrows the list in memory. When both the
    /// SQL-like and the regex expression are set, a workspace must match both, because the second
    /// filter runs on the output of the first.
    /// </summary>
    private async Task<IReadOnlyList<AdminGroup>> GetWorkspaces(PowerBiSettings configurationFilter)
    {
        var filter = BuildWorkspaceFilter(configurationFilter);

        var connection = await _connection.Value;
        var groups = new List<AdminGroup>();
        var skip = 0;
        while (true)
        {
            var groupsPage = await connection.client.Groups.GetGroupsAsAdminAsync(
                MaxWorkspacesCount,
                string.Join(",", _groupExpandOptions),
                filter,
                skip);

            var page = groupsPage.Value.Value;
            groups.AddRange(page);
            // A page exactly as long as the page size triggers one more request, which may come
            // back empty before the loop stops.
            if (page.Count < MaxWorkspacesCount)
            {
                break;
            }

            // Example: with 12000 workspaces, requests use skip 0, 5000 and 10000, and the last
            // page of 2000 ends the loop.
            skip += MaxWorkspacesCount;
        }

        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceFilterExpression))
        {
            var filter2 = TenantPattern.CompileSqlLike(configurationFilter.WorkspaceFilterExpression);

            // Expressions are matched against the workspace display name only.
            groups = groups.Where(x => filter2.IsMatch(x.Name)).ToList();
        }

        if (!string.IsNullOrEmpty(configurationFilter.WorkspaceFilterRegularExpression))
        {
            var filter2 = TenantPattern.Compile(configurationFilter.WorkspaceFilterRegularExpression);

            groups = groups.Where(x => filter2.IsMatch(x.Name)).ToList();
        }

        return groups;
    }

    /// <summary>
    /// Wraps each AdminGroup and, per workspace, adds report pages, optional dataset refresh
    /// schedules, and optional analytic-server model data. The result is shaped as { workspaces:
    /// [...] }. Errors in these steps are logged and leave the affected items as the groups API
    /// returned them.
    /// </summary>
    private async Task<JObject> GetDataFromGroupsApi(IReadOnlyList<AdminGroup> groups)
    {
        _logger.LogDebug("Received {@GroupCount} groups (workspaces)", groups.Count);
        var connection = await _connection.Value;
        // The header is built once from the cached token and reused for every request in this
        // pass, unless a newer token has been fetched.
        var authHeader = new AuthenticationHeaderValue("Bearer", connection.token);

        var jsonResult = new { workspaces = new List<WorkspaceWithMetadata>() };
        var workspaces = groups.Select(x => new WorkspaceWithMetadata(x)).ToList();

        foreach (var workspace in workspaces)
        {
            _logger.LogDebug("Processing workspace [{@WorkspaceName}]", workspace.Name);

            _logger.LogDebug("Getting pages");
            foreach (var report in workspace.Reports)
            {
                try
                {
                    _logger.LogDebug("{@ReportName} - pages", report.Name);

                    var uri = new Uri(AdminApiUrl + $"/reports/{report.Id}/pages");
                    // A factory is passed instead of a message because an HttpRequestMessage
                    // cannot be sent twice, and SendClientRequest may resend after a 401 or 429.
                    var response = await SendClientRequest(() => new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = uri,
                        Headers = { Authorization = authHeader },
                    });

                    _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                        response.StatusCode, response.ReasonPhrase,
                        uri.AbsoluteUri);

                    var result = await response.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(result))
                    {
                        // If the body has no value property, Pages stays null rather than becoming
                        // an empty list.
                        report.Pages = JObject.Parse(result)["value"]?.ToObject<List<PageInstance>>();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(
                        e,
                        "Get report pages error for {@ReportName}: {@ExceptionMessage}",
                        report.Name,
                        e.Message);

                    await _ingestionLogger.Log(SeverityEnum.Warning, IngestionLog.Error(e, "PowerBi"));
                }
            }

            if (_setting.LoadDatasetRefreshSchedule)
            {
                _logger.LogDebug("Getting refreshSchedule");
                // One try surrounds the whole dataset loop, so the first failure skips the
                // remaining datasets of this workspace.
                try
                {
                    foreach (var dataset in workspace.Datasets)
                    {
                        _logger.LogDebug("{@DatasetName} - refreshSchedule", dataset.Name);
                        var uri = new Uri("https://api.powerbi.com/v1.0/myorg/admin/datasets/"
                                          + dataset.Id + "/refreshSchedule");
                        var response = await SendClientRequest(() => new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = uri,
                            Headers = { Authorization = authHeader },
                        });

                        _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                            response.StatusCode, response.ReasonPhrase,
                            uri.AbsoluteUri);

                        var result = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(result))
                        {
                            dataset.RefreshSchedule = JObject.Parse(result)
                                .ToObject<RefreshScheduleInstance>();
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(
                        e,
                        "Get dataset schedule error: {@ExceptionMessage}",
                        e.Message);

                    await _ingestionLogger.Log(SeverityEnum.Warning, IngestionLog.Error(e, "PowerBi"));
                }
            }

            // Only workspaces on dedicated capacity that are not deleted are sent to the analytic
            // server, and only when that option is enabled.
            if (workspace.IsOnDedicatedCapacity == true && workspace.State != PowerBiWorkspaceState.Deleted &&
                _setting.UsePowerBiAnalyticServer)
            {
                try
                {
                    _logger.LogDebug("Getting data from analytic");
                    // Connecting must come before GetTomJsons, because the shared analytic
                    // provider answers for whichever workspace it last connected to.
                    _analyticServerProvider.ConnectToWorkspace(
                        workspace.Name,
                        _connectionConfiguration.User,
                        _connectionConfiguration.Password);
                    var tomJsons = await _analyticServerProvider.GetTomJsons();

                    _logger.LogDebug("Fetched analytic JSON");
                    for (int i = 0; i < workspace.Datasets.Count; i++)
                    {
                        var dataset = workspace.Datasets[i];
                        // Datasets are paired with model entries by Id; datasets with no entry are
                        // left unchanged.
                        if (tomJsons.FirstOrDefault(x => x.Id == dataset.Id) is var tomJson && tomJson != null)
                        {
                            // The model data and the dataset are combined into one object. The
                            // slot is replaced only if that object converts back to
                            // DatasetWithMetadata.
                            if (
                                JsonHelper.MergeJObjects(
                                    new[] { (JObject)JToken.FromObject(tomJson), (JObject)JToken.FromObject(dataset) }
                                ).ToObject<DatasetWithMetadata>() is { } dataTomJson)
                            {
                                workspace.Datasets[i] = dataTomJson;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(
                        "Error in get analytics: {@ExceptionMessage}",
                        e.Message);
                }
            }

            jsonResult.workspaces.Add(workspace);

            _logger.LogDebug("Fetched metadata for workspace [{@WorkspaceName}] done", workspace.Name);

            // The serialized workspace is passed through SecretJsonMasker before being written to
            // the debug log.
            if (_setting.LogResponses)
            {
                var responseJson = JsonConvert.SerializeObject(workspace, Formatting.Indented);
                _logger.LogDebug("Workspace response json: {ResponseJson}", SecretJsonMasker.MaskSecrets(responseJson));
            }
        }

        return (JObject)JToken.FromObject(jsonResult);
    }

    /// <summary>
    /// Sends a request and retries it until it gets a response that is neither 429 nor a first 401.
    /// Each attempt builds a fresh message, swaps in the refreshed token if there is one, and turns
    /// off the handler's own 429 retry so this loop owns throttling. A second 401 in the same call
    /// goes to EnsureSuccessOrThrowAsync like any other non-429 status.
    /// </summary>
    private async Task<HttpResponseMessage> SendClientRequest(Func<HttpRequestMessage> request)
    {
        var incremental = 0;
        var tokenRefreshed = false;
        var throttleElapsed = Stopwatch.StartNew();
        while (true)
        {
            var uri = request();
            var currentToken = _refreshedToken;
            if (currentToken != null)
            {
                uri.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentToken);
            }

            // Without this, the retry handler would also wait on 429, and this loop's delays would
            // stack on its delays.
            uri.Options.Set(LoggingRetryHttpHandler.RetryTooManyRequestsOption, false);
            // Non-success responses are logged by the handler at debug level; this method decides
            // what they mean.
            uri.Options.Set(LoggingRetryHttpHandler.NonSuccessLogLevelOption, LogLevel.Debug);
            var response = await _client.SendAsync(uri);

            if (response.StatusCode == HttpStatusCode.Unauthorized && !tokenRefreshed)
            {
                tokenRefreshed = true;
                response.Dispose();
                // The new token is stored on the instance, so later requests from any method use
                // it, not just this call.
                _refreshedToken = (await Initialize()).token;
                continue;
            }

            if (response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                await response.EnsureSuccessOrThrowAsync("PowerBi", _logger, _sensitiveLogging);
                return response;
            }

            _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                response.StatusCode, response.ReasonPhrase, uri.RequestUri?.ToString());

            // Checked before waiting, so one last delay can still start just under the limit.
            if (throttleElapsed.Elapsed >= MaxThrottleRetryElapsed)
            {
                throw new TimeoutException(
                    $"PowerBi API kept returning 429 (Too Many Requests) for longer than {MaxThrottleRetryElapsed.TotalMinutes} minutes; aborting.");
            }

            // Default wait grows 5 seconds per throttled attempt: 60 s, then 65 s, then 70 s.
            var resultTime = TimeSpan.FromSeconds(60 + incremental);
            if (response.Headers.TryGetValues("Retry-After", out var retryAfter))
            {
                // If Retry-After cannot be parsed, the helper returns null and the growing default
                // is kept.
                resultTime = RetryAfterUtil.TryParseDelay(retryAfter, _timeService.GetOffsetNow(), incremental) ?? resultTime;
            }

            _logger.LogInformation("Waiting {DelayTotalSeconds} due to receiving {ResponseStatusCode} response from PowerBi api",
                resultTime.TotalSeconds, response.StatusCode);

            await Task.Delay(resultTime);
            incremental += 5;
        }
    }

    /// <summary>
    /// Lists modified workspaces, keeps those selected by GetWorkspaces, and starts scans for them
    /// in batches of 100. It then polls every scan until each succeeds, and fetches and merges
    /// their results. A Failed status or exceeding the scan timeout aborts the whole fetch.
    /// </summary>
    private async Task<JObject> GetModifiedDataFromScanApi(IReadOnlyList<AdminGroup> workspaces)
    {
        _logger.LogDebug("Received {@WorkspacesCount} groups (workspaces) - Get modifications", workspaces.Count);

        var connection = await _connection.Value;
        var authHeader = new AuthenticationHeaderValue("Bearer", connection.token);

        var uri = new Uri(AdminApiUrl + "/workspaces/modified");
        var modifiedData = await SendClientRequest(() => new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = uri,
            Headers = { Authorization = authHeader },
        });
        var content = await modifiedData.Content.ReadAsStringAsync();
        // A null body becomes an empty list, which leads to no scans and an empty merge.
        var workspaceScans = JsonConvert.DeserializeObject<IReadOnlyCollection<WorkspaceScan>>(content) ?? Array.Empty<WorkspaceScan>();
        _logger.LogDebug("Found modified {@WorkspacesCount} workspaces", workspaceScans.Count);

        var desiredWorkSpaceIds = workspaces.Select(x => x.Id).ToHashSet();
        _logger.LogDebug("Filtering all modified workspaces to selected workspaces");
        var filteredWorkspaces =
            workspaceScans.Where(w => desiredWorkSpaceIds.Contains(new Guid(w.Id))).ToList();

        _logger.LogDebug("Found {@FilteredWorkspacesCount} workspaces to scan", filteredWorkspaces.Count);
        var scans = new List<ScanResponse>();

        var skip = 0;
        // Example: 250 selected workspaces give requests at skip 0, 100 and 200, starting three
        // scans of 100, 100 and 50 ids.
        while (skip < filteredWorkspaces.Count)
        {
            var scanStartWorkspacesBody = JsonConvert.SerializeObject(new
            {
                workspaces = filteredWorkspaces
                    .Select(x => x.Id)
                    .Skip(skip)
                    .Take(100)
                    .ToList()
            });

            if (_setting.LogResponses)
            {
                _logger.LogDebug("Modified workspace request body: {RequestBody}", SecretJsonMasker.MaskSecrets(scanStartWorkspacesBody));
            }

            var uriBuilder = new UriBuilder("https://api.powerbi.com/v1.0/myorg/admin/workspaces/getInfo");

            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            // These query flags are copied straight from settings, so they control how much detail
            // the scan returns.
            query.Add("datasetExpressions", _setting.DataSetExpressions.ToString());
            query.Add("datasetSchema", _setting.DataSetSchema.ToString());
            query.Add("datasourceDetails", _setting.DataSourceDetails.ToString());
            query.Add("getArtifactUsers", _setting.GetArtifactUsers.ToString());
            query.Add("lineage", _setting.Lineage.ToString());

            uriBuilder.Query = query.ToString();

            uri = new Uri(uriBuilder.ToString());

            var scanStart = await SendClientRequest(() => new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                Content = new StringContent(scanStartWorkspacesBody, Encoding.UTF8, "application/json"),
                RequestUri = uri,
                Headers = { Authorization = authHeader },
            });

            var responseString = await scanStart.Content.ReadAsStringAsync();
            if (_setting.LogResponses)
            {
                _logger.LogDebug("Modified workspace response body: {ResponseBody}", SecretJsonMasker.MaskSecrets(responseString));
            }

            // A response that does not deserialize is skipped, so that batch is never polled or
            // collected.
            var newScan = JsonConvert.DeserializeObject<ScanResponse>(responseString);
            if (newScan != null)
            {
                _logger.LogDebug("Received info about scan {@ScanResponseId} with status {@ScanResponseStatus}", newScan.Id, newScan.Status);
                scans.Add(newScan);
            }

            skip += 100;
        }

        _logger.LogDebug("Created {@ScanCount} scans", scans.Count);
        var succeededScanResponses = new List<ScanResponse>();

        var scanElapsed = Stopwatch.StartNew();
        // Each round polls every pending scan once, then sleeps if any are still pending.
        while (scans.Count > 0)
        {
            if (scanElapsed.Elapsed >= ScanCompletionTimeout)
            {
                throw new TimeoutException(
                    $"PowerBi scans did not reach a terminal state within {ScanCompletionTimeout.TotalMinutes} minutes: {string.Join(", ", scans.Select(s => s.Id))}.");
            }

            // Walks backwards so RemoveAt does not shift the entries still to be visited.
            for (int i = scans.Count - 1; i >= 0; i--)
            {
                var scan = scans[i];
                var statusResponse = await SendClientRequest(() => new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri("https://api.powerbi.com/v1.0/myorg/admin/workspaces/scanStatus/" + scan.Id),
                    Headers = { Authorization = authHeader },
                });

                var status = JsonConvert
                    .DeserializeObject<ScanResponse>(
                        await statusResponse.Content.ReadAsStringAsync()
                    );

                _logger.LogDebug("Status of scan {Id} is {StatusResponseStatus}", scan.Id, status?.Status);

                // Any other status, including null, leaves the scan for the next round.
                switch (status?.Status)
                {
                    case "Succeeded":
                        succeededScanResponses.Add(scan);
                        scans.RemoveAt(i);
                        break;
                    case "Failed":
                        scans.RemoveAt(i);
                        // A Failed scan ends the whole fetch, discarding results from scans that
                        // already succeeded.
                        throw new InvalidOperationException(
                            $"PowerBi scan {scan.Id} reported a terminal 'Failed' status.");
                }
            }

            if (scans.Count > 0)
            {
                await Task.Delay(ScanStatusPollInterval);
            }
        }

        _logger.LogDebug("All scans succeeded, Getting results of scans");

        var scannedWorkspaceResults = new List<JObject>();

        // Results are fetched one at a time, in the order the scans were created. Each scan is
        // removed only after its result is read, so an exception leaves the rest unread.
        while (succeededScanResponses.Count > 0)
        {
            if (succeededScanResponses.Count == 0) continue;
            var firstResponse = succeededScanResponses.First();
            _logger.LogDebug("Getting result of scan {@FirstResponseId}", firstResponse.Id);
            uri = new Uri("https://api.powerbi.com/v1.0/myorg/admin/workspaces/scanResult/" + firstResponse.Id);
            var scanResultResponse = await SendClientRequest(() => new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri,
                Headers = { Authorization = authHeader },
            });
            var scanResultStream = await scanResultResponse.Content.ReadAsStreamAsync();

            JObject scanResult;
            // The body is parsed straight from the stream, without first reading it into a string.
            await using (scanResultStream)
            using (var sr = new StreamReader(scanResultStream))
            using (var reader = new JsonTextReader(sr))
            {
                scanResult = (JObject)JToken.ReadFrom(reader);
            }

            scannedWorkspaceResults.Add(scanResult);
            if (_setting.LogResponses)
            {
                _logger.LogDebug("Scans response body: {ResponseBody}", SecretJsonMasker.MaskSecrets(JsonHelper.ToIndentedJsonString(scanResult)));
            }

            succeededScanResponses.Remove(firstResponse);
        }

        // All scan documents are combined into one, so their workspaces end up in a single
        // document for MergeJsonResults.
        return JsonHelper.MergeJObjects(scannedWorkspaceResults);
    }

    /// <summary>
    /// Enriches the scan document in place with data from the groups pass, then returns it. The
    /// document is returned unchanged if either side lacks a workspaces array. Each scanned
    /// workspace is matched to a groups workspace by id. Its reports, datasets and dashboards are
    /// then matched by id, and its dataflows by objectId.
    /// </summary>
    private JToken MergeJsonResults(JToken getGroupsAsAdmin, JToken getScanResult)
    {
        if (getScanResult?["workspaces"] is JArray scanResultWorkspaces &&
            JsonHelper.RemoveEmptyChildren(getGroupsAsAdmin)["workspaces"] is JArray internalWorkspaces)
        {
            for (var i = 0; i < scanResultWorkspaces.Count; i++)
            {
                var workspaceElement = scanResultWorkspaces[i];

                // RemoveEmptyFields applies only to the scan side; the groups side is always
                // stripped of empty children above.
                var workspace = _setting.RemoveEmptyFields ? JsonHelper.RemoveEmptyChildren(workspaceElement) : workspaceElement;

                MergeArrayInnerBySelector("id", "reports", "id", workspace, internalWorkspaces);
                MergeArrayInnerBySelector("id", "dataflows", "objectId", workspace, internalWorkspaces);
                MergeArrayInnerBySelector("id", "datasets", "id", workspace, internalWorkspaces);
                MergeArrayInnerBySelector("id", "dashboards", "id", workspace, internalWorkspaces);

                // Writes the possibly rebuilt workspace back into the scan array.
                workspaceElement.Replace(workspace);
            }
        }

        return getScanResult;
    }

    /// <summary>
    /// Merges one child array of a scanned workspace with the same array of the matching groups
    /// workspace. Scan items are paired with group items by propertySelector, and each pair is
    /// merged with the group item first and the scan item second. Example: scan reports r1 and r2
    /// against group reports r1 gives an array with only the merged r1. When no item pairs up, the
    /// scan array is kept as it was.
    /// </summary>
    private void MergeArrayInnerBySelector(string selector, string propertyToMerge, string propertySelector,
        JToken keyItem, JArray arrayToSearch)
    {
        var propertyToSearch = keyItem[propertyToMerge] as JArray;
        // Ids are compared as strings, so id types need not match between the two sources.
        var propertyElement = arrayToSearch.Where(x => x[selector]?.ToString() == keyItem[selector]?.ToString())
            .Select(x => x)
            .FirstOrDefault()?[propertyToMerge];

        var result = new JArray();
        if (propertyToSearch != null)
            foreach (var property in propertyToSearch)
            {
                var propety1 = (propertyElement != null) ? propertyElement.Where(x => x[propertySelector]?.ToString() == property[propertySelector]?.ToString()).Select(x => x).FirstOrDefault() : null;

                if (propety1 != null)
                {
                    var merged = JsonHelper.MergeJObjects(new[] { (JObject)propety1, (JObject)property });
                    result.AddIfNotNull(merged);
                }
            }

        keyItem[propertyToMerge] = (result.Count > 0) ? result : propertyToSearch;

        _logger.LogDebug("Merged: Selector {@Selector}, Property {@PropertyToMerge}, PropertySelector {@PropertySelector}", selector, propertyToMerge, propertySelector);
    }

    /// <summary>
    /// Pages through all apps, then adds each app's user list. A failure in listing apps is logged
    /// as an error and rethrown, which ends FetchData. A failure in fetching one app's users is
    /// only a warning, and that app keeps no users.
    /// </summary>
    private async Task<JArray> GetApplications()
    {
        _logger.LogDebug("Get Applications");

        var connection = await _connection.Value;
        var authHeader = new AuthenticationHeaderValue("Bearer", connection.token);

        var applicationInstances = new List<ApplicationInstance>();
        var skip = 0;
        while (true)
        {
            // Example: skip 0, then 5000, and so on, until a page is shorter than
            // MaxApplicationsCount.
            var uri = new Uri(AdminApiUrl + $"/apps?$top={MaxApplicationsCount}&$skip={skip}");

            List<ApplicationInstance>? applicationRawString = null;
            try
            {
                var applications = await SendClientRequest(() => new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = uri,
                    Headers = { Authorization = authHeader },
                });

                _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                    applications.StatusCode, applications.ReasonPhrase,
                    uri.AbsoluteUri);

                var applicationJson = await applications.Content.ReadAsStringAsync();

                if (!string.IsNullOrEmpty(applicationJson))
                {
                    applicationRawString = JObject.Parse(applicationJson)["value"]?.ToObject<List<ApplicationInstance>>();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Get applications error: {@ExceptionMessage}", e.Message);
                await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "PowerBi"));
                throw;
            }

            // An empty body, a missing value property or an empty page all end paging.
            if (applicationRawString == null || applicationRawString.Count == 0)
            {
                break;
            }

            applicationInstances.AddRange(applicationRawString);
            if (applicationRawString.Count < MaxApplicationsCount)
            {
                break;
            }

            skip += MaxApplicationsCount;
        }

        _logger.LogDebug("Get application succeeded: {@ApplicationsCount} applications",
            applicationInstances.Count);

        foreach (var application in applicationInstances)
        {
            try
            {
                _logger.LogDebug("Getting application users for [{@ApplicationName}]", application.Name);

                var usersUri = new Uri(AdminApiUrl + $"/apps/{application.Id}/users");
                var usersResponse = await SendClientRequest(() => new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = usersUri,
                    Headers = { Authorization = authHeader },
                });

                _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                    usersResponse.StatusCode, usersResponse.ReasonPhrase,
                    usersUri.AbsoluteUri);

                var result = await usersResponse.Content.ReadAsStringAsync();

                if (!string.IsNullOrEmpty(result))
                {
                    application.Users = JObject.Parse(result)["value"]?.ToObject<List<ApplicationUser>>();
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Get application users error: {@ExceptionMessage}", e.Message);
                await _ingestionLogger.Log(SeverityEnum.Warning, IngestionLog.Error(e, "PowerBi"));
            }
        }

        return JArray.FromObject(applicationInstances);
    }

    /// <summary>
    /// Reads all gateways in one unpaged request. A response without a value list gives an empty
    /// array. A failed request is logged and rethrown.
    /// </summary>
    private async Task<JArray> GetGateways()
    {
        _logger.LogDebug("Get Gateways");

        var connection = await _connection.Value;
        var authHeader = new AuthenticationHeaderValue("Bearer", connection.token);

        List<GatewayInstance>? gatewayInstances = null;

        var uri = new Uri(AdminApiUrl + "/gateways");

        try
        {
            var gateways = await SendClientRequest(() => new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri,
                Headers = { Authorization = authHeader },
            });

            _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                gateways.StatusCode, gateways.ReasonPhrase,
                uri.AbsoluteUri);

            var gatewaysJson = await gateways.Content.ReadAsStringAsync();

            if (!string.IsNullOrEmpty(gatewaysJson))
            {
                gatewayInstances = JObject.Parse(gatewaysJson)["value"]?.ToObject<List<GatewayInstance>>();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Get gateways error: {@ExceptionMessage}", e.Message);
            await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "PowerBi"));
            throw;
        }

        if (gatewayInstances == null)
            return new JArray();

        _logger.LogDebug("Get gateways succeeded: {@GatewayCount} gateways", gatewayInstances.Count);

        return JArray.FromObject(gatewayInstances);
    }

    /// <summary>
    /// Calls Initialize directly instead of the lazy connection, so a failed probe is neither
    /// cached nor logged, and a success does not fill the shared connection.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        await Initialize(false);
    }

    /// <summary>
    /// The only option source GetOptions accepts.
    /// </summary>
    public IReadOnlyCollection<string> OptionSources => ["powerbi.workspaces"];

    /// <summary>
    /// Lists every workspace with only the base type filter and no expand. Include, exclude, type
    /// and pattern settings do not apply here. An unknown source throws NotFoundException. The
    /// token is passed to each page request.
    /// </summary>
    public async Task<IReadOnlyList<ProviderOption>> GetOptions(
        string source, IReadOnlyDictionary<string, string>? parameters, CancellationToken ct)
    {
        if (source != "powerbi.workspaces")
            throw new NotFoundException($"Unknown option source '{source}'");

        ct.ThrowIfCancellationRequested();

        // Uses the shared lazy connection, so an earlier failed initialization is rethrown here
        // too.
        var (_, client) = await _connection.Value;

        var groups = new List<AdminGroup>();
        var skip = 0;
        while (true)
        {
            var page = (await client.Groups.GetGroupsAsAdminAsync(
                MaxWorkspacesCount, null, WorkspaceOptionsFilter, skip, ct)).Value.Value;
            groups.AddRange(page);
            if (page.Count < MaxWorkspacesCount) break;
            skip += MaxWorkspacesCount;
        }

        // A null workspace name becomes an empty string, and the type is passed as text or null.
        return WorkspaceOptionSources.ToOptions(groups.Select(g =>
            (Name: g.Name ?? string.Empty,
             Type: g.Type?.ToString(),
             State: g.State)));
    }
}
