/*
 * Lists Fabric workspaces, filters them by settings, and builds one JSON document per workspace
 * with its folders, its items, one listing per scanned type and, if enabled, item definitions,
 * then adds table and SQL metadata for lakehouses, SQL databases and warehouses.
 * GetFabricWorkspaces filters the admin list by name, and GetAccessibleWorkspaces keeps only ids
 * the caller can also see. GetFabricWorkspaceContent then fetches folders and items, runs the
 * per-type listings, calls getDefinition for each item (polling 202 responses), and fetches Spark
 * job executable files from OneLake. Folder or item fetch failures fail the run. Definition
 * failures are stored on the item, and _unsupportedDefinitionTypes grows for the life of the
 * provider instance.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// HTTP provider for Microsoft Fabric items. Each item type is fetched by its own listing
/// endpoint.
/// </summary>
public partial class MicrosoftFabricProvider : IJsonQueryProvider
{
    /// <summary>
    /// Runtime workspace picker options, read from the admin workspace list;
    /// type = Fabric type, status = state.
    /// </summary>
    internal static async Task<IReadOnlyList<ProviderOption>> ListWorkspaceOptions(
        HttpClient client, Microsoft.Extensions.Logging.ILogger logger, ProviderIngestionLog ingestionLog, CancellationToken ct)
    {
        // The token is not passed to the fetch, so cancellation is only observed before and after
        // it.
        ct.ThrowIfCancellationRequested();
        var workspaces = await MicrosoftFabricApiHelper.FetchArrayAsync(
            client, $"{FabricApi}/admin/workspaces", new[] { "workspaces", "value", "items" }, logger, ingestionLog);
        ct.ThrowIfCancellationRequested();
        // The name falls back from displayName to name and then to an empty string, while type and
        // state are passed on as read, possibly null.
        return WorkspaceOptionSources.ToOptions(workspaces.Select(
            w => (name: w.Value<string>("displayName") ?? w.Value<string>("name") ?? string.Empty,
                type: w.Value<string>("type"), status: w.Value<string>("state"))));
    }

    /// <summary>
    /// When IncludedWorkspaces has entries it is the only filter, as an exact name match. Otherwise
    /// a workspace must pass the exclusion list, the SQL-like pattern and the regex, each applied
    /// only when set.
    /// </summary>
    private async Task<JArray> GetFabricWorkspaces()
    {
        var url = $"{FabricApi}/admin/workspaces";
        var workspacesArray = await MicrosoftFabricApiHelper.FetchArrayAsync(_clientFabric, url, new[] { "workspaces", "value", "items" }, _logger, _fabricLog);

        var filteredWorkspaces = new JArray();

        // Compile the optional single-filter expressions
        var hasIncludedWorkspaces = _setting.IncludedWorkspaces.Any();

        // Patterns stay null in include mode, so a configured expression is ignored there. For
        // example, includes ["Sales"] with regex "^Dev" returns only "Sales".
        Regex? regexFilter = null;
        Regex? sqlLikeFilter = null;

        if (!hasIncludedWorkspaces)
        {
            if (!string.IsNullOrEmpty(_setting.WorkspaceFilterExpression))
                sqlLikeFilter = TenantPattern.CompileSqlLike(_setting.WorkspaceFilterExpression);

            if (!string.IsNullOrEmpty(_setting.WorkspaceFilterRegularExpression))
                regexFilter = TenantPattern.Compile(_setting.WorkspaceFilterRegularExpression, RegexOptions.IgnoreCase);
        }

        foreach (var token in workspacesArray)
        {
            // Non-object tokens and workspaces with no usable name are dropped in both modes.
            if (token is not JObject workspaceObj)
                continue;

            var displayName = workspaceObj.Value<string>("displayName") ?? workspaceObj.Value<string>("name");
            if (string.IsNullOrWhiteSpace(displayName))
                continue;

            if (hasIncludedWorkspaces)
            {
                if (_setting.IncludedWorkspaces.Contains(displayName))
                    filteredWorkspaces.Add(workspaceObj);
                // Skips the remaining checks, so an included workspace is never removed by
                // exclusions or patterns.
                continue;
            }

            // Apply exclusion filter
            if (_setting.ExcludedWorkspaces.Any() && _setting.ExcludedWorkspaces.Contains(displayName))
                continue;

            // Both patterns must match when both are set. "Finance Dev" is kept only if it
            // satisfies the SQL-like expression and the regex.
            if (sqlLikeFilter != null && !sqlLikeFilter.IsMatch(displayName))
                continue;

            if (regexFilter != null && !regexFilter.IsMatch(displayName))
                continue;

            filteredWorkspaces.Add(workspaceObj);
        }

        return filteredWorkspaces;
    }

    /// <summary>
    /// Filters workspaces to only those that are accessible (exist in the user's workspace list).
    /// This prevents "Workspace not found" errors when admin API returns workspaces the user doesn't have access to.
    /// </summary>
    private async Task<JArray> GetAccessibleWorkspaces(JArray workspaces)
    {
        // Get the list of workspaces the current user can access
        var workspacesUrl = $"{FabricApi}/workspaces";
        // Unlike the admin list, the caller's own workspace list is read only from the "value"
        // property.
        var accessibleWorkspacesArray = await MicrosoftFabricApiHelper.FetchArrayAsync(_clientFabric, workspacesUrl, new[] { "value" }, _logger, _fabricLog);

        var accessibleWorkspaceIds = accessibleWorkspacesArray
            .Select(w => w["id"]?.Value<string>())
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        var filteredWorkspaces = new JArray();
        foreach (var token in workspaces)
        {
            if (token is not JObject workspaceObj)
                continue;

            // Workspaces with no id are dropped, and the survivors keep their input order.
            var workspaceId = workspaceObj["id"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(workspaceId))
                continue;

            // Only include if the workspace is in the user's accessible list
            if (accessibleWorkspaceIds.Contains(workspaceId))
                filteredWorkspaces.Add(workspaceObj);
        }

        return filteredWorkspaces;
    }

    private async Task<JArray> GetWorkspaceFolders(string workspaceId)
    {
        var url = $"{FabricApi}/workspaces/{workspaceId}/folders";
        try
        {
            return await MicrosoftFabricApiHelper.FetchArrayAsync(_clientFabric, url, new[] { "folders", "value", "items" }, _logger, _fabricLog);
        }
        catch (HttpRequestException hrEx)
        {
            // Only HttpRequestException is logged here, with its status code. Rethrowing makes the
            // run fail instead of emitting a workspace without folders.
            _logger.LogError(hrEx, "Workspace {WorkspaceId}: error while getting workspace folders ({StatusCode}); failing the run.",
                workspaceId, hrEx.StatusCode);
            throw;
        }
    }

    private async Task<JArray> GetWorkspaceItems(string workspaceId)
    {
        var url = $"{FabricApi}/workspaces/{workspaceId}/items";
        try
        {
            return await MicrosoftFabricApiHelper.FetchArrayAsync(_clientFabric, url, new[] { "items", "value", "itemEntities" }, _logger, _fabricLog);
        }
        catch (HttpRequestException hrEx)
        {
            // As with folders, an item listing failure is logged and rethrown, so no partial
            // workspace is produced.
            _logger.LogError(hrEx, "Workspace {WorkspaceId}: error while getting workspace items ({StatusCode}); failing the run.",
                workspaceId, hrEx.StatusCode);
            throw;
        }
    }

    /// <summary>
    /// The order matters: the per-type arrays must be placed on root before the lakehouse, SQL
    /// database and warehouse steps look them up by key.
    /// </summary>
    private async Task<JObject> GetFabricWorkspaceContent(string workspaceId)
    {
        _logger.LogInformation("Fetching content for workspace " + workspaceId + ".");

        var foldersArray = await GetWorkspaceFolders(workspaceId);
        var workspaceItems = await GetWorkspaceItems(workspaceId);

        // Holds resolved endpoint names, so root keys such as "lakehouses" exist only when that
        // type is scanned and resolves to that name.
        var typeList = GetTypeList();

        var (perTypeResults, perTypeErrors) = await GetPerTypeResults(typeList, workspaceId);

        // Definitions are attached to the generic items array, not to the per-type arrays. The
        // Spark step reads those definitions, so it must run after them.
        if (_setting.GetDefinitionForItems)
        {
            await EnrichWithDefinitions(workspaceItems, workspaceId);
            await SpecialSparkJobDefinitionHandle(workspaceItems);
        }
        else
        {
            // Every item still gets a definition property, so the output shape does not depend on
            // the setting.
            EnrichWithEmptyDefinitions(workspaceItems);
        }

        var root = new JObject
        {
            ["id"] = workspaceId,
            ["folders"] = foldersArray,
            ["items"] = workspaceItems
        };

        foreach (var typeName in typeList)
        {
            if (perTypeResults.TryGetValue(typeName, out var arr))
                root[typeName] = arr;

            // Each type's errors sit beside its array under the type name plus "Errors", for
            // example "lakehousesErrors".
            var errorKey = typeName + "Errors";
            if (perTypeErrors.TryGetValue(errorKey, out var err))
                root[errorKey] = err;
        }

        // Table download is opt-in and needs a lakehouse listing. It runs before the lakehouse SQL
        // metadata step.
        if (_setting.DownloadTablesForLakehouses && root.TryGetValue("lakehouses", out var lakehousesToken) && lakehousesToken is JArray lakehousesArray)
        {
            await AttachLakehousesContentAsync(lakehousesArray, workspaceId);
        }

        if (root.TryGetValue("lakehouses", out var lhToken) && lhToken is JArray lakehouses)
            await GetSqlMetadataAsync(lakehouses);
        if (root.TryGetValue("sqlDatabases", out var sqlDbToken) && sqlDbToken is JArray sqlDatabases)
            await GetSqlDatabaseMetadataAsync(sqlDatabases);

        if (root.TryGetValue("warehouses", out var warehouseToken) && warehouseToken is JArray warehouses)
            await CreateAndExecuteMetadataQueryAsync(warehouses);

        return root;
    }

    /// <summary>
    /// Supported items have known API endpoints.
    /// For each scanned type, gets name + definition from by calling
    /// /workspaces/{workspaceId}/{typeEndpoint} endpoint.
    /// </summary>
    private HashSet<string> GetTypeList()
    {
        // With no ItemsSettings, every default scanned type is used. Otherwise only entries with
        // Scan set are used. Names are mapped to endpoint segments, and duplicates collapse in the
        // set.
        return _setting.ItemsSettings == null || _setting.ItemsSettings.Count == 0
            ? _scannedItemsTypes.Select(MicrosoftFabricApiHelper.ResolveWorkspaceEndpoint).ToHashSet()
            : _setting.ItemsSettings.Where(x => x.Scan).Select(x => MicrosoftFabricApiHelper.ResolveWorkspaceEndpoint(x.Name)).ToHashSet();
    }

    /// <summary>
    /// Returns raw type names, not endpoint names, because they are compared with each item's
    /// "type" value. An entry needs both Scan and GetDefinition, and a null or empty settings list
    /// falls back to the shared _scannedItemsTypes set itself.
    /// </summary>
    private HashSet<string> GetDefTypeList()
    {
        return _setting.ItemsSettings?.Count > 0
            ? _setting.ItemsSettings.Where(x => x.Scan && x.GetDefinition).Select(x => x.Name).ToHashSet()
            : _scannedItemsTypes;
    }

    /// <summary>
    /// Listings are fetched one type at a time. Every type gets its array even when an error is
    /// returned, and both dictionaries ignore key case.
    /// </summary>
    private async Task<(Dictionary<string, JArray> perTypeResults, Dictionary<string, JToken> perTypeErrors)> GetPerTypeResults(HashSet<string> typeList, string workspaceId)
    {
        var perTypeResults = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
        var perTypeErrors = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        foreach (var typeName in typeList)
        {
            var (arr, err) = await FetchPerTypeListingAsync(_clientFabric, workspaceId, typeName, _logger, _fabricLog);
            perTypeResults[typeName] = arr;
            if (err is not null)
                perTypeErrors[$"{typeName}Errors"] = err;
        }

        return (perTypeResults, perTypeErrors);
    }

    private void EnrichWithEmptyDefinitions(JArray workspaceItems)
    {
        foreach (var token in workspaceItems)
        {
            if (token is not JObject obj) continue;
            // Overwrites any existing definition with an empty object.
            obj["definition"] = new JObject();
        }
    }

    /// <summary>
    /// Items without an id or type, or whose type is not in the definition list, are skipped
    /// untouched. Known-unsupported types get an empty definition without a request. Every other
    /// item gets either a definition or a definitionRetrievalError.
    /// </summary>
    private async Task EnrichWithDefinitions(JArray workspaceItems, string workspaceId)
    {
        var defTypes = GetDefTypeList();
        // With no definition types, items get no definition property at all, unlike the
        // disabled-setting path.
        if (defTypes.Count == 0)
            return;

        bool stopDefinitions = false;
        foreach (var token in workspaceItems)
        {
            if (stopDefinitions)
                break;

            if (token is not JObject itemObj)
                continue;

            var itemId = itemObj["id"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(itemId))
                continue;

            var itemType = itemObj["type"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(itemType))
                continue;

            if (!defTypes.Contains(itemType))
                continue;

            // The set is a field, so a type recorded as unsupported is skipped for later items and
            // later workspaces of the same instance.
            if (_unsupportedDefinitionTypes.Contains(itemType))
            {
                itemObj["definition"] = new JObject();
                continue;
            }

            try
            {
                var definitionOrWrapper = await GetItemDefinitionByType(workspaceId, itemId, itemType);

                // Check if the definition contains an error (from long-running operation)
                if (definitionOrWrapper is JObject definitionObj && definitionObj.ContainsKey("error"))
                {
                    // Only an object-valued error counts as a failure here. The whole wrapper is
                    // stored, so its statusCode is kept.
                    var errorToken = definitionObj["error"] as JObject;
                    if (errorToken != null)
                    {
                        itemObj["definitionRetrievalError"] = definitionOrWrapper;

                        // A type without a definitions API is excluded from further definition calls.
                        if (MicrosoftFabricApiHelper.IsDefinitionNotSupported(errorToken))
                        {
                            // Only the first item of an unsupported type costs a request. Later
                            // ones take the empty-definition branch above.
                            _unsupportedDefinitionTypes.Add(itemType);
                        }
                        else if (_setting.StopScanningDefinitionsWhenUnauthorized && MicrosoftFabricApiHelper.IsUnauthorizedError(definitionObj["error"]))
                        {
                            // Items after this one get neither a definition nor an error property.
                            stopDefinitions = true;
                            break;
                        }
                        continue;
                    }
                }

                // Extract the actual definition content
                var actualDefinition = definitionOrWrapper;
                // A {"definition": {...}} response is unwrapped to its inner object. Any other
                // token, such as the SemanticModel {tmdl, tmsl} pair, is stored whole.
                if (definitionOrWrapper is JObject wrapperObj && wrapperObj.TryGetValue("definition", out var def))
                {
                    actualDefinition = def;
                }

                if (_setting.ConvertPayload)
                {
                    try
                    {
                        // The return value is unused, so any decoding happens in place. A failure
                        // leaves the token as it stands and is not recorded.
                        MicrosoftFabricApiHelper.DecodeInlineBase64Payloads(actualDefinition);
                    }
                    catch
                    {
                        // keep original definition if decoding fails
                    }
                }

                // The copy gives the item its own token, separate from the response wrapper it was
                // read from.
                itemObj["definition"] = actualDefinition.DeepClone();
            }
            catch (HttpRequestException hrEx)
            {
                var errorWrapper = new JObject
                {
                    ["error"] = hrEx.Message,
                    ["statusCode"] = hrEx.StatusCode.HasValue ? (int)hrEx.StatusCode.Value : 0
                };
                itemObj["definitionRetrievalError"] = errorWrapper;

                // A 401/403 stops the definition scan when stopScanningDefinitionsWhenUnauthorized is on.
                if (_setting.StopScanningDefinitionsWhenUnauthorized
                    && (hrEx.StatusCode == HttpStatusCode.Unauthorized || hrEx.StatusCode == HttpStatusCode.Forbidden))
                {
                    _logger.LogError($"Workspace {workspaceId} for item {itemId}: Error while getting defition - definition scan stopped due to unauthorized");
                    stopDefinitions = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                // Non-HTTP failures are recorded and logged as warnings and never stop the scan.
                itemObj["definitionRetrievalError"] = new JObject { ["error"] = ex.Message };
                _logger.LogWarning($"Workspace {workspaceId} for item {itemId}: Error while getting defition. \nError: {ex.Message} ");
            }
        }
    }

    private async Task<JToken> GetItemDefinitionByType(string workspaceId, string itemId, string itemType)
    {
        // SemanticModel items expose two definition representations (TMDL and TMSL); fetch both.
        if (itemType == "SemanticModel")
        {
            // The two formats are requested one after the other, each through the same
            // getDefinition path with its own format query.
            var tmdl = await GetItemDefinitionAsync(_clientFabric, workspaceId, itemId, _setting.MaxWaitTime, "TMDL");
            var tmsl = await GetItemDefinitionAsync(_clientFabric, workspaceId, itemId, _setting.MaxWaitTime, "TMSL");

            var tmdlJson = MicrosoftFabricApiHelper.UnwrapDefinition(tmdl);
            var tmslJson = MicrosoftFabricApiHelper.UnwrapDefinition(tmsl);
            return new JObject { ["tmdl"] = tmdlJson, ["tmsl"] = tmslJson };
        }

        return await GetItemDefinitionAsync(_clientFabric, workspaceId, itemId, _setting.MaxWaitTime);
    }

    private async Task<JToken> GetItemDefinitionAsync(HttpClient http, string workspaceId, string itemId, int? maxWaitTime, string format = "")
    {
        // For example, format "TMDL" gives ".../items/{itemId}/getDefinition?format=TMDL". An
        // empty format sends no query.
        var url = $"{FabricApi}/workspaces/{workspaceId}/items/{itemId}/getDefinition";
        if (!string.IsNullOrWhiteSpace(format))
            url += $"?format={Uri.EscapeDataString(format)}";

        // The initial POST uses a retry policy with no wait limit and an empty JSON object as its
        // body. The configured MaxWaitTime applies only to polling.
        var resp = await MicrosoftFabricApiHelper.SendRequestAsync(
            http,
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            },
            new MicrosoftFabricRetryPolicy(default(int?)),
            false);

        try
        {
            // 200 and 201 return the parsed body, and 202 starts polling. Any other status becomes
            // an {error, statusCode} wrapper, which EnrichWithDefinitions detects through its
            // "error" key.
            switch (resp.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                    var body = await resp.Content.ReadAsStringAsync();
                    return MicrosoftFabricApiHelper.ParseJsonLenient(body);

                case HttpStatusCode.Accepted:
                    // Long-running operation - need to poll for result
                    var operationLocation = MicrosoftFabricApiHelper.GetFirstHeader(resp, "Operation-Location")
                        ?? MicrosoftFabricApiHelper.GetFirstHeader(resp, "operation-location")
                        ?? resp.Headers.Location?.ToString()
                        ?? MicrosoftFabricApiHelper.GetFirstHeader(resp, "Azure-AsyncOperation")
                        ?? MicrosoftFabricApiHelper.GetFirstHeader(resp, "azure-asyncoperation");

                    if (string.IsNullOrWhiteSpace(operationLocation))
                    {
                        // Returned with status 202, since no address is available to poll.
                        return new JObject
                        {
                            ["error"] = "Missing Operation-Location for long-running operation",
                            ["statusCode"] = (int)resp.StatusCode
                        };
                    }

                    // Poll for the operation result
                    var retryPolicyForPolling = new MicrosoftFabricRetryPolicy(maxWaitTime);
                    // The polled result is returned as is. EnrichWithDefinitions checks it for an
                    // "error" key like any other response.
                    var definition = await MicrosoftFabricApiHelper.PollOperationForResultAsync(
                        http,
                        operationLocation,
                        retryPolicyForPolling);

                    return definition;

                default:
                    var content = await resp.Content.ReadAsStringAsync();
                    var form = MicrosoftFabricApiHelper.ParseJsonLenient(content);
                    // For example, a 404 whose body is {"errorCode":"X"} becomes
                    // {"error":{"errorCode":"X"},"statusCode":404}.
                    return new JObject
                    {
                        ["error"] = form,
                        ["statusCode"] = (int)resp.StatusCode
                    };
            }
        }
        finally
        {
            // The response is disposed on every branch, including after polling, since the headers
            // were already read.
            resp.Dispose();
        }
    }

    /// <summary>
    /// Special handling for SparkJobDefinition items.
    /// Downloads the actual executableFile contents from OneLake using ABFS URLs.
    /// If it fails, the error is stored on the item as executableFileContentError.
    /// </summary>
    private async Task SpecialSparkJobDefinitionHandle(JArray workspaceItems)
    {
        // Only SparkJobDefinition items are handled, matched without regard to case. An item with
        // no definition is skipped, and an empty definition has no parts, so no URL is found.
        foreach (var token in workspaceItems)
        {
            if (token is not JObject itemObj)
                continue;

            var itemType = itemObj["type"]?.Value<string>();
            if (!string.Equals(itemType, "SparkJobDefinition", StringComparison.OrdinalIgnoreCase))
                continue;

            var def = itemObj["definition"];
            if (def == null)
                continue;

            try
            {
                // 1) Make sure payload parts are decoded (inline base64 → JSON/text).
                MicrosoftFabricApiHelper.DecodeInlineBase64Payloads(def);
                MicrosoftFabricApiHelper.NormalizeDecodedPayloads(def);

                // 2) Find the executableFile href in parts → payload
                string? abfssUrl = null;
                if (def is JObject defObj &&
                    defObj.TryGetValue("parts", out var partsToken) &&
                    partsToken is JArray parts)
                {
                    foreach (var part in parts)
                    {
                        if (part is not JObject p)
                            continue;

                        // Only payloads that decoded into JSON objects are searched. The first
                        // non-blank executableFile or executableFilePath wins.
                        if (!p.TryGetValue("payload", out var pv) || pv is not JObject payloadObj)
                            continue;

                        var candidate =
                            payloadObj["executableFile"]?.Value<string>() ??
                            payloadObj["executableFilePath"]?.Value<string>();

                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            abfssUrl = candidate;
                            break;
                        }
                    }
                }

                // Relative paths or other schemes are skipped quietly, with no error property.
                if (string.IsNullOrWhiteSpace(abfssUrl) ||
                    !abfssUrl.StartsWith("abfss://", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 3) Download the executable file from OneLake storage
                var content = await DownloadOneLakeFileAsync(
                    _connectionConfiguration.TenantId,
                    _connectionConfiguration.ClientId,
                    _connectionConfiguration.ClientSecret,
                    abfssUrl
                );

                // A null result means both endpoints failed. No content and no error are written.
                if (content != null)
                {
                    itemObj["executableFileContent"] = content;
                }
            }
            catch (Exception ex)
            {
                itemObj["executableFileContentError"] = ex.Message;
            }
        }
    }

    /// <summary>
    /// Downloads a OneLake file from the given abfss:// URL
    /// by building a DFS URL manually and using AAD token.
    /// </summary>
    private static async Task<string?> DownloadOneLakeFileAsync(
        string tenantId,
        string clientId,
        string clientSecret,
        string abfssUrl)
    {
        var mapped = abfssUrl.Replace("abfss://", "https://");
        var uri = new Uri(mapped);

        var workspace = uri.UserInfo;      // <workspaceId>
        var dfsHost = uri.Host;            // <guid>.dfs.fabric.microsoft.com
        var rawPath = uri.AbsolutePath.TrimStart('/');

        const string oneLakeDfsHostSuffix = ".dfs.fabric.microsoft.com";
        // A non-OneLake host throws here. The Spark handler stores the message as
        // executableFileContentError.
        if (!dfsHost.EndsWith(oneLakeDfsHostSuffix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Host '{dfsHost}' is not a OneLake DFS host.");

        var blobHost = dfsHost.Replace(".dfs.", ".blob.");

        const string storageApiVersion = "2020-10-02";

        var blobUrl = $"https://{blobHost}/{workspace}/{rawPath}";
        var dfsReadUrl = $"https://{dfsHost}/{workspace}/{rawPath}?action=read";

        // One storage-scoped token serves both attempts. A failure to get it is outside both try
        // blocks, so it propagates.
        var storageToken = await MicrosoftFabricApiHelper.AcquireTokenForScopeAsync(
            clientId,
            clientSecret,
            tenantId,
            "https://storage.azure.com/.default");

        // 1) Blob endpoint — directly serves file bytes
        try
        {
            // A non-success status or any exception here falls through to the DFS read endpoint.
            using var resp = await SendOneLakeStorageRequestAsync(blobUrl, storageToken, storageApiVersion);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            // swallow; try next endpoint
        }

        // 2) DFS read endpoint (?action=read) — returns file bytes
        try
        {
            // Both endpoints read the body as a string, so the file is returned as text.
            using var resp = await SendOneLakeStorageRequestAsync(dfsReadUrl, storageToken, storageApiVersion);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Sends through the shared static OneLakeStorageClient with a bearer token and the
    /// x-ms-version header, and takes no cancellation token. The request is disposed here, and the
    /// caller owns and disposes the response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendOneLakeStorageRequestAsync(string url, string token, string apiVersion)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("x-ms-version", apiVersion);
        return await OneLakeStorageClient.SendAsync(request);
    }
}
