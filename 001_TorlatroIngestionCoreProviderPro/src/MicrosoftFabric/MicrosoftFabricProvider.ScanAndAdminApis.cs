/*
 * Gathers Power BI and Fabric admin metadata for the ingestion provider: workspace scans, merged
 * scan results, apps with their users, gateways, Fabric admin items and the workspace option list.
 * The scan path runs in three phases. It reads the modified-workspace list and keeps only the
 * workspaces the caller asked for, then posts getInfo requests in batches of 100 ids. It polls
 * every scan until each one succeeds, then fetches and merges all results into one JObject.
 * MergeJsonResults later folds the report, dataflow, dataset and dashboard entries from a
 * groups-as-admin response into that scan result, using MergeArrayInnerBySelector for each
 * collection.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
///     https://developer.microsoft.com/en-us/fabric
/// </summary>
// ReSharper disable once UnusedMember.Global
// ReSharper disable once ClassNeverInstantiated.Global
public partial class MicrosoftFabricProvider : IJsonQueryProvider, IProvideOptions
{
    /// <summary>
    ///     Provider options
    /// </summary>
    public IReadOnlyCollection<string> OptionSources => ["fabric.workspaces"];

    /// <summary>
    /// Scans only the requested workspaces that the admin API reports as modified; requested
    /// workspaces that are not in that list get no scan at all. If none match, no requests follow
    /// and the result is whatever JsonHelper.MergeJObjects returns for an empty list.
    /// </summary>
    private async Task<JObject> GetModifiedDataFromScanApi(IReadOnlyList<AdminGroup> workspaces)
    {
        _logger.LogDebug("Received {@WorkspacesCount} groups (workspaces) - Get modifications", workspaces.Count);
        IReadOnlyCollection<WorkspaceScan>? modifiedWorkspaces;
        // One token and one header are fetched up front and reused by every request in this
        // method, including the whole polling phase, however long it lasts.
        var token = await GetPowerBiToken();
        var authHeader = new AuthenticationHeaderValue("Bearer",
            token);
        var uri = new Uri($"{AdminApiUrl}/workspaces/modified");
        var modifiedWorkspacesResponse = await SendClientRequest(() => new HttpRequestMessage
        {
            Method = HttpMethod.Get, RequestUri = uri,
            Headers = { Authorization = authHeader }
        });
        var modifiedWorkspacesContent = await modifiedWorkspacesResponse.Content.ReadAsStringAsync();
        // A body that deserializes to null, such as the literal null, becomes an empty array so
        // the Count and Where calls below still work.
        modifiedWorkspaces =
            JsonConvert.DeserializeObject<IReadOnlyCollection<WorkspaceScan>>(modifiedWorkspacesContent) ??
            Array.Empty<WorkspaceScan>();

        _logger.LogDebug("Found modified {@WorkspacesCount} workspaces", modifiedWorkspaces.Count);

        // The ids go into a HashSet so that each modified workspace costs one lookup when it is
        // filtered.
        var desiredWorkSpaceIds = workspaces.ToList().Select(x => x.Id)
            .ToHashSet();
        _logger.LogDebug("Filtering all modified workspaces to selected workspaces");
        // The modified list carries ids as strings; new Guid throws FormatException on any id that
        // is not a GUID, and that ends the whole method.
        var filteredWorkspaces = modifiedWorkspaces
            .Where(w => desiredWorkSpaceIds.Contains(new Guid(w.Id))).ToList();

        _logger.LogDebug("Found {@FilteredWorkspacesCount} workspaces to scan", filteredWorkspaces.Count);

        var scans = new List<ScanResponse>();

        // Sends at most 100 ids per getInfo call. For example, 250 filtered workspaces give three
        // requests covering items 0–99, 100–199 and 200–249, which start three scans.
        var skip = 0;
        while (skip < filteredWorkspaces.Count)
        {
            // Skip and Take run at once through ToList, so each batch uses the current value of
            // skip.
            var requestBody =
                JsonConvert.SerializeObject(new
                {
                    workspaces = filteredWorkspaces.Select(x => x.Id).Skip(skip).Take(100)
                        .ToList()
                });
            if (_setting.LogResponses)
            {
                _logger.LogDebug("Modified workspace request body: {RequestBody}",
                    SecretJsonMasker.MaskSecrets(requestBody));
            }

            // The query flags are rebuilt on every pass from the settings; bool.ToString writes
            // them as "True" or "False".
            var scanResultUriBuilder = new UriBuilder($"{AdminApiUrl}/workspaces/getInfo");
            var query = HttpUtility.ParseQueryString(scanResultUriBuilder.Query);
            query.Add("datasetExpressions", _setting.DataSetExpressions.ToString());
            query.Add("datasetSchema", _setting.DataSetSchema.ToString());
            query.Add("datasourceDetails", _setting.DataSourceDetails.ToString());
            query.Add("getArtifactUsers", _setting.GetArtifactUsers.ToString());
            query.Add("lineage", _setting.Lineage.ToString());
            scanResultUriBuilder.Query = query.ToString();

            uri = new Uri(scanResultUriBuilder.ToString());

            var scanResultResponse = await SendClientRequest(() => new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json"),
                RequestUri = uri,
                Headers = { Authorization = authHeader }
            });
            var scanResultContent = await scanResultResponse.Content.ReadAsStringAsync();
            if (_setting.LogResponses)
            {
                _logger.LogDebug("Modified workspace response body: {ResponseBody}",
                    SecretJsonMasker.MaskSecrets(scanResultContent));
            }

            // A body that deserializes to null adds no scan, so the workspaces in that batch get
            // neither status polling nor a result.
            var scan = JsonConvert.DeserializeObject<ScanResponse>(scanResultContent);
            if (scan is not null)
            {
                _logger.LogDebug("Received info about scan {@ScanResponseId} with status {@ScanResponseStatus}",
                    scan.Id,
                    scan.Status);
                scans.Add(scan);
            }

            skip += 100;
        }

        _logger.LogDebug("Created {@ScanCount} scans", scans.Count);

        List<ScanResponse> succeededScanResponses = [];
        // The stopwatch starts once, so ScanCompletionTimeout limits the total polling time for
        // all scans, not the time for each scan.
        var scanElapsed = Stopwatch.StartNew();
        while (scans.Count > 0)
        {
            // Guards against a scan that keeps reporting neither a terminal nor a 'Succeeded' status forever.
            if (scanElapsed.Elapsed >= ScanCompletionTimeout)
            {
                // The message lists the ids of the scans still pending, that is, those that have
                // not yet reported Succeeded.
                throw new TimeoutException(
                    $"Microsoft Fabric scans did not reach a terminal state within {ScanCompletionTimeout.TotalMinutes} minutes: {string.Join(", ", scans.Select(s => s.Id))}.");
            }

            // Walks from the last index down, so RemoveAt never shifts an index that is still to
            // be visited. With three scans the order is 2, 1, 0, and removing 2 leaves 0 and 1
            // where they were.
            var skip2 = scans.Count - 1;
            while (skip2 >= 0)
            {
                var scan = scans[skip2];
                var statusCheckResponse = await SendClientRequest(() => new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri($"{AdminApiUrl}/workspaces/scanStatus/{scan.Id}"),
                    Headers = { Authorization = authHeader }
                });
                var statusContent = await statusCheckResponse.Content.ReadAsStringAsync();

                var statusResponse = JsonConvert.DeserializeObject<ScanResponse>(statusContent);
                _logger.LogDebug("Status of scan {Id} is {StatusResponseStatus}", scan.Id, statusResponse?.Status);

                // Any other status leaves the scan in the list to be polled again after the delay.
                // That includes a null status from an empty or unparsable body.
                switch (statusResponse?.Status)
                {
                    case "Succeeded":
                        // Keeps the scan object returned by getInfo, because only its Id is needed
                        // to fetch the result later.
                        succeededScanResponses.Add(scan);
                        scans.RemoveAt(skip2);
                        break;
                    case "Failed":
                        // Terminal failure: stop tracking this scan and surface it instead of polling forever.
                        scans.RemoveAt(skip2);
                        // Throwing leaves the whole method, so scans that already succeeded are
                        // never fetched.
                        throw new InvalidOperationException(
                            $"Microsoft Fabric scan {scan.Id} reported a terminal 'Failed' status.");
                }

                skip2--;
            }

            // Skips the delay once every scan has succeeded, so the last round moves straight on
            // to fetching results.
            if (scans.Count > 0)
            {
                await Task.Delay(ScanStatusPollInterval);
            }
        }

        _logger.LogDebug("All scans succeeded, Getting results of scans");

        // Fetches results one at a time, taking the first remaining entry each time, in the order
        // the scans were added to succeededScanResponses.
        List<JObject> scannedWorkspaceResults = [];

        while (succeededScanResponses.Count > 0)
        {
            if (succeededScanResponses.Count > 0)
            {
                var firstResponse = succeededScanResponses.First();
                _logger.LogDebug("Getting result of scan {@FirstResponseId}", firstResponse.Id);
                uri = new Uri($"{AdminApiUrl}/workspaces/scanResult/{firstResponse.Id}");
                var workspaceResultResponse = await SendClientRequest(() =>
                    new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = uri,
                        Headers = { Authorization = authHeader }
                    });

                var workspaceResultContent = await workspaceResultResponse.Content.ReadAsStringAsync();
                // JObject.Parse throws on an empty body or a body that is not a JSON object, and
                // that stops the remaining fetches.
                scannedWorkspaceResults.Add(JObject.Parse(workspaceResultContent));
                if (_setting.LogResponses)
                {
                    _logger.LogDebug("Scans response body: {ResponseBody}",
                        SecretJsonMasker.MaskSecrets(workspaceResultContent));
                }

                succeededScanResponses.Remove(firstResponse);
            }
        }

        // Hands all per-scan objects to JsonHelper.MergeJObjects, which builds the single returned
        // object.
        return JsonHelper.MergeJObjects(scannedWorkspaceResults);
    }

    /// <summary>
    /// Changes getScanResult in place and returns it. If either side has no "workspaces" array, the
    /// token comes back unchanged.
    /// </summary>
    private JToken MergeJsonResults(JToken getGroupsAsAdmin, JToken getScanResult)
    {
        var scannedItems = getScanResult?["workspaces"] as JArray;
        // Empty children are always stripped from the groups-as-admin side before matching; the
        // scan side is stripped only when RemoveEmptyFields is set.
        var groupsAsAdmin = JsonHelper.RemoveEmptyChildren(getGroupsAsAdmin)[
            "workspaces"] as JArray;
        if (groupsAsAdmin is not null && scannedItems is not null)
        {
            for (int x = 0; x < scannedItems.Count; x++)
            {
                var scanItem = scannedItems[x]!;
                // When RemoveEmptyFields is false, item is scanItem itself, so the merges below
                // write straight into the scan result.
                var item = _setting.RemoveEmptyFields ? JsonHelper.RemoveEmptyChildren(scanItem) : scanItem;
                // Workspaces are matched on "id". Dataflows are then matched on "objectId", while
                // reports, datasets and dashboards are matched on "id".
                MergeArrayInnerBySelector("id",
                    "reports",
                    "id", item, groupsAsAdmin);
                MergeArrayInnerBySelector("id",
                    "dataflows", "objectId",
                    item, groupsAsAdmin);
                MergeArrayInnerBySelector("id",
                    "datasets",
                    "id", item, groupsAsAdmin);
                MergeArrayInnerBySelector("id",
                    "dashboards", "id",
                    item, groupsAsAdmin);
                // Puts item into scanItem's place in the scan array, so the merged entries show up
                // in the returned getScanResult.
                scanItem.Replace(item);
            }
        }

        return getScanResult;
    }

    /// <summary>
    /// Finds the first workspace in arrayToSearch whose selector value equals keyItem's, compared
    /// as strings. It then pairs entries of the propertyToMerge array on both sides by their
    /// propertySelector value and stores the merged array back on keyItem.
    /// </summary>
    private void MergeArrayInnerBySelector(string selector, string propertyToMerge, string propertySelector,
        JToken keyItem, JArray arrayToSearch)
    {
        var propertyArray = keyItem[propertyToMerge] as JArray;
        var propertyToUpdate = arrayToSearch.Where(x
            => x[selector]?.ToString() == keyItem[selector]?.ToString()).Select(x => x)
            .FirstOrDefault()?[propertyToMerge];
        // Only entries found on both sides go into mergedArray; a scan entry with no admin
        // counterpart is left out of it.
        var mergedArray = new JArray();
        if (propertyArray is not null)
        {
            foreach (var property in propertyArray)
            {
                var item2 = propertyToUpdate
                    ?.Where(x => x[propertySelector]?.ToString() == property[propertySelector]?.ToString()).Select(x => x)
                    .FirstOrDefault();

                if (item2 is not null)
                {
                    // The casts throw InvalidCastException if either entry is not a JObject. The
                    // admin entry is passed first and the scan entry second, and which one wins on
                    // a shared key depends on JsonHelper.MergeJObjects.
                    var merged = JsonHelper.MergeJObjects([(JObject)item2, (JObject)property]);
                    mergedArray.AddIfNotNull(merged);
                }
            }
        }

        // If nothing matched, the original array stays; otherwise only the matched, merged entries
        // remain. For example, if the scan has reports A, B and C and the admin side has A and C,
        // the result is merged A and merged C, and B is dropped.
        keyItem[propertyToMerge] = mergedArray.Count > 0 ? mergedArray : propertyArray;
        _logger.LogDebug("Merged: Selector {@Selector}, Property {@PropertyToMerge}, PropertySelector {@PropertySelector}", selector, propertyToMerge, propertySelector);
    }

    /// <summary>
    ///     Get applications with their users from PowerBi API
    /// </summary>
    /// <returns>Applications</returns>
    private async Task<JArray> GetApplications()
    {
        _logger.LogDebug("Get Applications");
        var token = await GetPowerBiToken();
        var authHeader = new AuthenticationHeaderValue("Bearer",
            token);

        // Requests apps MaxApplicationsCount at a time through $top and $skip. FetchSkipPagedAsync
        // supplies the skip values and decides when paging stops.
        var applications = await MicrosoftFabricApiHelper.FetchSkipPagedAsync<ApplicationInstance>(
            "apps",
            MaxApplicationsCount,
            async skip =>
            {
                var uri = new Uri($"{AdminApiUrl}/apps?$top={MaxApplicationsCount}&$skip={skip}");
                // An empty body leaves page null, and the paging helper receives that null.
                List<ApplicationInstance>? page = null;
                try
                {
                    var response = await SendClientRequest(() => new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = uri,
                        Headers = { Authorization = authHeader }
                    });
                    _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                        response.StatusCode, response.ReasonPhrase, uri.AbsoluteUri);
                    var content = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(content))
                    {
                        page = JObject.Parse(content)["value"]?.ToObject<List<ApplicationInstance>>();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Get applications error: {@ExceptionMessage}", e.Message);
                    await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "Microsoft Fabric"));
                    // A failed page is logged to both loggers and then rethrown, so the whole
                    // application listing fails.
                    throw;
                }

                return page;
            }, _fabricLog);

        _logger.LogDebug("Get application succeeded: {@ApplicationsCount} applications", applications.Count);
        foreach (var application in applications)
        {
            // Failures in looking up one app's users are only warnings: that app's Users stays
            // unset and the loop moves on to the next app.
            try
            {
                _logger.LogDebug("Getting application users for [{@ApplicationName}]", application.Name);
                var getApplicationUsersUri = new Uri($"{AdminApiUrl}/apps/{application.Id}/users");
                var getApplicationUsersResponse = await SendClientRequest(() => new HttpRequestMessage
                {
                    Method = HttpMethod.Get, RequestUri = getApplicationUsersUri,
                    Headers = { Authorization = authHeader }
                });
                _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}",
                    getApplicationUsersResponse.StatusCode, getApplicationUsersResponse.ReasonPhrase,
                    getApplicationUsersUri.AbsoluteUri);
                var getApplicationUsersContent = await getApplicationUsersResponse.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(getApplicationUsersContent))
                {
                    // A response with no "value" property sets Users to null.
                    application.Users = JObject.Parse(getApplicationUsersContent)["value"]
                        ?.ToObject<List<ApplicationUser>>();
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Get application users error: {@ExceptionMessage}", e.Message);
                await _ingestionLogger.Log(SeverityEnum.Warning, IngestionLog.Error(e, "Microsoft Fabric"));
            }
        }

        // Serializes the application list, including any Users that were filled in above.
        return JArray.FromObject(applications);
    }

    private async Task<JArray> GetGateways()
    {
        _logger.LogDebug("Get Gateways");
        var token = await GetPowerBiToken();
        var authHeader = new AuthenticationHeaderValue("Bearer",
            token);
        List<GatewayInstance>? gateways = null;

        // Makes a single GET with no paging. Errors are logged and rethrown, while an empty body
        // or a missing "value" gives an empty array.
        var uri = new Uri($"{AdminApiUrl}/gateways");
        try
        {
            var response = await SendClientRequest(() => new HttpRequestMessage
            {
                Method = HttpMethod.Get, RequestUri = uri,
                Headers = { Authorization = authHeader }
            });
            _logger.LogDebug("Result: [{ResponseStatusCode}] {ResponseReasonPhrase} - GET {UriAbsoluteUri}", response.StatusCode,
                response.ReasonPhrase, uri.AbsoluteUri);
            var content = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrEmpty(content))
            {
                gateways = JObject.Parse(content)["value"]?.ToObject<List<GatewayInstance>>();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Get gateways error: {@ExceptionMessage}", e.Message);
            await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "Microsoft Fabric"));
            throw;
        }

        if (gateways is null)
        {
            return [];
        }

        _logger.LogDebug("Get gateways succeeded: {@GatewayCount} gateways", gateways.Count);

        return JArray.FromObject(gateways);
    }

    /// <param name="logError">Indication if occurred error should be logged - true, otherwise - false</param>
    /// <returns>Task</returns>
    private async Task SetFabricConnection(bool logError = true)
    {
        // Checks connectivity by asking for a token for FabricScope and throws the token away. A
        // failure is always rethrown; logError only decides whether it is logged first.
        try
        {
            await _tokenProvider.GetTokenAsync(FabricScope);
        }
        catch (Exception e)
        {
            if (logError)
            {
                _logger.LogWarning(e, "Cannot establish connection to Microsoft Fabric Cloud [{@BaseApiUrl}]: {@Message}",
                    BaseApiUrl, e.Message);
                await _ingestionLogger.Log(SeverityEnum.Error, IngestionLog.Error(e, "Microsoft Fabric"));
            }

            throw;
        }
    }

    // ReSharper disable once IdentifierTypo
    private Task<JArray> GetFabricItems() => FetchAdminItemsAsync(_clientFabric, _logger, _fabricLog);

    /// <summary>Lists every Admin Items page.</summary>
    internal static async Task<JArray> FetchAdminItemsAsync(HttpClient http, ILogger logger, ProviderIngestionLog ingestionLog)
    {
        // Uses an absolute URL with the given client, independent of AdminApiUrl and BaseApiUrl.
        const string url = "https://api.fabric.microsoft.com/v1/admin/items";

        // Primary array path is `itemEntities`; the fallbacks after it keep other response shapes producing a JArray.
        string[] candidates = { "itemEntities", "value", "items" };

        try
        {
            // Only HttpRequestException is reported through FailListing before it is rethrown;
            // other exceptions pass through without that report.
            return await MicrosoftFabricApiHelper.FetchArrayAsync(http, url, candidates, logger, ingestionLog);
        }
        catch (HttpRequestException ex)
        {
            await FailListing(logger, ingestionLog, ex, "Listing Fabric items");
            throw;
        }
    }

    /// <summary>
    /// Adds the "type" string of each object item to _scannedItemsTypes. Items that are not
    /// objects, and types that are missing or blank, are skipped.
    /// </summary>
    private void SetFiltersFromScannedItems(JArray items)
    {
        foreach (var item in items)
        {
            if (item is JObject jo)
            {
                var type = jo["type"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(type))
                {
                    _scannedItemsTypes.Add(type);
                }
            }
        }
    }

    /// <summary>
    /// The source is compared with ==, which is case-sensitive and ordinal, so "Fabric.Workspaces"
    /// counts as unknown. The cancellation token is passed on to ListWorkspaceOptions.
    /// </summary>
    public async Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
        IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
    {
        // Fabric has one option source (fabric.workspaces); anything else is unknown to this provider —
        // fail explicitly instead of silently returning the workspace list.
        if (source != "fabric.workspaces")
        {
            throw new NotFoundException($"Unknown option source '{source}'", null);
        }

        return await ListWorkspaceOptions(_clientFabric, _logger, _fabricLog, ct);
    }
}
