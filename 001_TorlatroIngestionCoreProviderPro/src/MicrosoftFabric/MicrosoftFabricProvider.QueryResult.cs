/*
 * Streams keyed JSON results from the Power BI and Fabric APIs as an async sequence of (key,
 * token) pairs. Power BI workspaces are fetched first, the group and scan results are merged, and
 * applications and gateways are added to form the first item. A Fabric connection is then set, and
 * items, workspaces and per-workspace content are yielded in that order. As an iterator, each
 * later step runs only when the consumer requests the next pair.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.PowerBI.Api;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider : IJsonQueryProvider
{
    public async IAsyncEnumerable<(string key, JToken result)> GetQueryResult()
    {
        _logger.LogInformation("Fetching PowerBI api data.");

        _logger.LogInformation("Fetching workspaces.");
        //Fetch data from PowerBI api
        var groups = await GetWorkspaces(_setting);
        // Both calls are made before either is awaited, so the group and scan requests can
        // overlap.
        var groupResult = GetDataFromGroupsApi(groups);
        var scanResultTask = GetModifiedDataFromScanApi(groups);

        var groupData = await groupResult;
        var scanData = await scanResultTask;

        var powerBiResult = MergeJsonResults(groupData, scanData);
        // A failed merge aborts the sequence before anything is yielded.
        if (powerBiResult == null) throw new ArgumentException("API result doesn't match schema");

        //Fetch and merge additional data
        _logger.LogInformation("Fetching applications.");
        powerBiResult["applications"] = await GetApplications();

        _logger.LogInformation("Fetching gateways.");
        powerBiResult["gateways"] = await GetGateways();

        yield return ("core_microsoft_fabric_scan_result", powerBiResult);

        _logger.LogInformation("Fetching Fabric api.");
        await SetFabricConnection(true);

        _logger.LogInformation("Fetching items.");
        var fabricApiItems = await GetFabricItems();
        // Filters are set from the scanned items before any workspace call runs.
        SetFiltersFromScannedItems(fabricApiItems);

        yield return ("core_microsoft_fabric_api_items", fabricApiItems);

        _logger.LogInformation("Fetching workspaces.");
        var workspaces = await GetFabricWorkspaces();

        yield return ("core_microsoft_fabric_api_workspaces", workspaces);

        var accessibleWorkspaces = await GetAccessibleWorkspaces(workspaces);

        foreach (var token in accessibleWorkspaces)
        {
            if (token is not JObject workspace) continue;

            var id = workspace.Value<string>("id");
            if (id is null) continue;

            // The type falls back to "workspaceType"; a missing or blank type is kept, and any
            // value other than "Workspace" is skipped.
            var type = workspace["type"]?.Value<string>()
                       ?? workspace["workspaceType"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(type) && !string.Equals(type, "Workspace", StringComparison.OrdinalIgnoreCase)) continue;

            JObject content;
            try
            {
                content = await GetFabricWorkspaceContent(id);
            }
            catch (HttpRequestException e)
            {
                _logger.LogError(e,
                    "Workspace {WorkspaceId}: error while getting workspace content ({StatusCode}); failing the run.",
                    id, e.StatusCode);
                // Rethrowing ends the enumeration, but pairs already yielded stay with the
                // consumer.
                throw;
            }

            yield return ("core_microsoft_fabric_api_workspace_content", content);
        }
    }
}
