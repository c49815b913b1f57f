using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core;
using Torlatro.Ingestion.Shared;
using Microsoft.PowerBI.Api;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider : IJsonQueryProvider, IProvideOptions
{
    /// <summary>
    /// Lists a Lakehouse's tables and attaches them to <paramref name="lhObj"/>; on the schemas-enabled restriction it
    /// records a structured tablesErrors explanation and continues instead of failing the workspace. The 400 is
    /// matched by status AND the documented errorCode, because a status 400 alone does not prove the schemas
    /// restriction. Any other failure, including a 400 with a different code, is logged with its status, recorded
    /// in the ingestion log and propagated.
    /// </summary>
    internal static async Task AttachLakehouseTablesAsync(HttpClient http, JObject lhObj,
                                                          string workspaceId, string lhId,
                                                          ILogger logger, ProviderIngestionLog ingestionLog)
    {
        var url = $"{FabricApi}/workspaces/{workspaceId}/lakehouses/{lhId}/tables";
        try
        {
            lhObj["tables"] = await MicrosoftFabricApiHelper.FetchArrayAsync(http, url, new[] { "data", "value" }, logger, ingestionLog);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // Status AND code: a 400 alone does not prove the schemas restriction, and a 400 with a different code
            // (or no structured body) is a real failure that must keep propagating.
            var error = await ReadUnsupportedListingError(http, url, SchemasEnabledLakehouseErrorCode);
            if (error == null)
            {
                await FailListing(logger, ingestionLog, ex,
                    $"Workspace {workspaceId}: listing tables of lakehouse {lhId}");
                // The rethrow keeps the original HttpRequestException and its 400 status for
                // callers.
                throw;
            }

            // Documented restriction, confirmed by code: schemas-enabled lakehouse. Empty list + structured reason,
            // rather than a whole-workspace HTTP 400.
            logger.LogInformation(
                "Workspace {WorkspaceId}: lakehouse {LakehouseId} has schemas enabled; the Fabric API does not list its tables.",
                workspaceId, lhId);
            lhObj["tables"] = new JArray();
            // statusCode is fixed at 400 because only this catch branch reaches here.
            lhObj["tablesErrors"] = new JObject { ["error"] = error, ["statusCode"] = 400 };
        }
        catch (HttpRequestException ex)
        {
            // 403/404/409/500/502/... on tables: fail the run LOUDLY (status in the log and the ingestion log)
            // rather than silently degrading a listed lakehouse to an empty tables array.
            await FailListing(logger, ingestionLog, ex,
                $"Workspace {workspaceId}: listing tables of lakehouse {lhId}");
            throw;
        }
    }

    /// <summary>
    /// Lists the items of one type in a workspace. A 400 carrying the documented errorCode for a
    /// principal type the listing does not support gives an empty array and the structured reason;
    /// any other failure is logged with its status, recorded in the ingestion log and propagated.
    /// </summary>
    internal static async Task<(JArray items, JToken? error)> FetchPerTypeListingAsync(HttpClient http, string workspaceId,
                                                                                     string typeName, ILogger logger, ProviderIngestionLog ingestionLog)
    {
        var url = $"{FabricApi}/workspaces/{workspaceId}/{typeName}";
        try
        {
            return (await MicrosoftFabricApiHelper.FetchArrayAsync(http, url, new[] { "value", "data", "items" }, logger, ingestionLog), null);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            var error = await ReadUnsupportedListingError(http, url, PrincipalTypeNotSupportedErrorCode);
            if (error == null)
            {
                await FailListing(logger, ingestionLog, ex, $"Workspace {workspaceId}: listing {typeName}");
                throw;
            }

            logger.LogInformation("Workspace {WorkspaceId}: the Fabric API does not list {TypeName} for this principal type.",
                workspaceId, typeName);
            return (new JArray(), new JObject { ["error"] = error, ["statusCode"] = 400 });
        }
        catch (HttpRequestException ex)
        {
            await FailListing(logger, ingestionLog, ex, $"Workspace {workspaceId}: listing {typeName}");
            throw;
        }
    }

    /// <summary>
    /// Re-requests a listing URL once via <see cref="MicrosoftFabricApiHelper.SendRequestAsync"/> and
    /// returns the body when — and only when — the failure carries the exact documented errorCode.
    /// </summary>
    private static async Task<JToken?> ReadUnsupportedListingError(HttpClient http, string url, string unsupportedErrorCode)
    {
        // The body of the first failed request is not available through HttpRequestException, so
        // the same URL is requested once more just to read the errorCode. This costs one extra GET
        // on every 400.
        using var resp = await MicrosoftFabricApiHelper.SendRequestAsync(
            http,
            () => new HttpRequestMessage(HttpMethod.Get, url),
            new MicrosoftFabricRetryPolicy());
        var token = MicrosoftFabricApiHelper.ParseJsonLenient(await resp.Content.ReadAsStringAsync());
        // Only an exact errorCode match counts as the schemas restriction. A non-object body, an
        // absent errorCode or a different code gives null, and the caller then treats the original
        // 400 as a real failure.
        return (token as JObject)?["errorCode"]?.Value<string>() == unsupportedErrorCode ? token : null;
    }

    /// <summary>
    /// Logs <paramref name="listing"/> with the HTTP status of <paramref name="ex"/>, records it in
    /// the ingestion log, and leaves the caller to rethrow.
    /// </summary>
    private static async Task FailListing(ILogger logger, ProviderIngestionLog ingestionLog,
                                          HttpRequestException ex, string listing)
    {
        // A failure with no HTTP response (a null StatusCode) is reported as "no response".
        var message = $"{listing} failed ({ex.StatusCode?.ToString() ?? "no response"}); failing the run.";
        logger.LogError(ex, "{Message}", message);
        await ingestionLog.Error(message);
    }

    /// <summary>
    /// Lists the files under a OneLake abfss:// path through the DFS endpoint, following the continuation value of
    /// each page until it is empty. Files deeper than <paramref name="recursionLevel"/> or with an extension outside
    /// <paramref name="allowedExts"/> are skipped. Each row is [path, name, extension, size, created].
    /// </summary>
    private async Task<JArray> ListOneLakeFilesAsync(string tenantId, string clientId, string clientSecret, string abfssPath, int recursionLevel, HashSet<string>? allowedExts)
    {
        var result = new JArray();
        if (string.IsNullOrWhiteSpace(abfssPath)) return result;

        // Rewriting the scheme lets Uri parse the path as an https URL. The host is the DFS
        // endpoint and the first path segment is the filesystem.
        var uri = new Uri(abfssPath.StartsWith("abfss://", StringComparison.OrdinalIgnoreCase) ? abfssPath.Replace("abfss://", "https://") : abfssPath);
        var host = uri.Host;
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A path with no filesystem segment has nothing to list, so the empty result is returned.
        if (segs.Length == 0) return result;
        var fs = segs[0];
        var dir = segs.Length > 1 ? string.Join('/', segs.Skip(1)) : string.Empty;

        var token = await MicrosoftFabricApiHelper.AcquireTokenForScopeAsync(clientId, clientSecret, tenantId, "https://storage.azure.com/.default");
        // Number of segments in the listed directory, for example 2 for "Files/raw". It is used
        // below to decide whether names returned by the DFS endpoint need that prefix stripped.
        var baseDepth = string.IsNullOrEmpty(dir) ? 0 : dir.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;

        await MicrosoftFabricApiHelper.FollowContinuationAsync("OneLake files", async (continuation) =>
        {
            var parts = new List<string>{"resource=filesystem","recursive=true"};
            if (!string.IsNullOrEmpty(dir)) parts.Add("directory=" + Uri.EscapeDataString(dir));
            if (!string.IsNullOrEmpty(continuation)) parts.Add("continuation=" + Uri.EscapeDataString(continuation));
            using var resp = await SendOneLakeStorageRequestAsync($"https://{host}/{fs}?" + string.Join('&', parts), token, "2022-11-02");
            // A non-success page returns null to FollowContinuationAsync, and what that means for
            // the files gathered so far is up to that helper.
            if (!resp.IsSuccessStatusCode) return null;
            var body = JObject.Parse(await resp.Content.ReadAsStringAsync());
            if (!body.TryGetValue("paths", out var pathsObj) || pathsObj as JArray is not { } paths) return null;

            foreach (var item in paths.OfType<JObject>())
            {
                if ((item["isDirectory"]?.Value<string>() ?? "").Equals("true", StringComparison.OrdinalIgnoreCase))
                    continue;
                var fullName = item["name"]?.Value<string>() ?? string.Empty;
                // The endpoint returns names relative to the filesystem, for example
                // "Files/raw/a/b.csv". With dir "Files/raw" this becomes "a/b.csv". A name outside
                // dir is kept whole.
                var relName = baseDepth == 0 ? fullName
                    : (fullName.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase) ? fullName.Substring(dir.Length + 1) : fullName);
                // Depth of the file PATH (directories only): 0 for a file directly in the listed root, 1 for a file
                // nested in a subfolder, etc. Files at depth >= recursionLevel are skipped.
                var relDepth = string.IsNullOrEmpty(relName) ? 0 : relName.Split('/', StringSplitOptions.RemoveEmptyEntries).Length - 1;
                // A recursionLevel of 0 or less means no depth limit. With recursionLevel 1 only
                // files directly in the listed root (depth 0) are kept.
                if (recursionLevel > 0 && relDepth >= recursionLevel) continue;
                // File name (last segment without directories) and its lower-cased extension; files with an
                // extension outside the allowed set are skipped.
                var fileName = relName.Contains('/') ? relName.Substring(relName.LastIndexOf('/') + 1) : relName;
                var extension = string.Empty;
                var dot = fileName.LastIndexOf('.');
                // A trailing dot ("name.") or no dot at all gives an empty extension. A
                // leading-dot name such as ".env" gives "env".
                if (dot >= 0 && dot < fileName.Length - 1) extension = fileName.Substring(dot + 1).ToLowerInvariant();
                // A null or empty set disables the filter. When the set is non-empty, files with
                // an empty extension are dropped unless "" is in the set.
                if (allowedExts != null && allowedExts.Count > 0 && !allowedExts.Contains(extension)) continue;
                var size = 0L;
                if (item["contentLength"] is { } szTok)
                {
                    // contentLength may arrive as either a number or a numeric string. Any other
                    // type, or an unparsable string, leaves the size at 0.
                    if (szTok.Type == JTokenType.Integer) size = szTok.Value<long>();
                    else if (szTok.Type == JTokenType.String && long.TryParse(szTok.Value<string>(), out var parsed)) size = parsed;
                }
                var cdate = item["creationTime"]?.ToString();
                // If creationTime is absent or empty, lastModified is used instead. When both are
                // missing the row carries an empty string.
                if (string.IsNullOrEmpty(cdate)) cdate = item["lastModified"]?.ToString();
                var cResult = "/" + relName.Replace("\\", "/");
                result.Add(new JArray{cResult, fileName, extension, size, cdate ?? string.Empty});
            }
            var count = paths.Count;
            var continuationHeader = body["continuation"]?.Value<string>();
            // Each page reports the raw count of its "paths" entries, directories and skipped
            // files included, together with the continuation; paging stops once the continuation
            // comes back empty.
            return (count, continuationHeader);
        }, _fabricLog);
        return result;
    }

    /// <summary>
    /// Attaches the tables of each Lakehouse in <paramref name="lakehousesArray"/> and, when enabled in the settings,
    /// a "files" array of its OneLake Files path. A failure while listing files is recorded in "filesErrors" with an
    /// empty "files" array instead of failing the workspace.
    /// </summary>
    private async Task AttachLakehousesContentAsync(JArray lakehousesArray, string workspaceId)
    {
        foreach (var lhToken in lakehousesArray)
        {
            if (lhToken is not JObject lhObj) continue;
            var lhId = lhObj["id"]?.Value<string>();
            // Lakehouses without an id cannot be addressed in the tables URL and are skipped
            // silently.
            if (string.IsNullOrWhiteSpace(lhId)) continue;

            await AttachLakehouseTablesAsync(_clientFabric, lhObj, workspaceId, lhId, _logger, _fabricLog);
            // Tables are attached before this check, so a table listing failure propagates even
            // when file scanning is off.
            if (!_setting.ScanFilesFromLakehouse) continue;

            try
            {
                var filesPath = (lhObj["properties"] as JObject)?["oneLakeFilesPath"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(filesPath))
                {
                    // Without a oneLakeFilesPath the lakehouse still gets an empty "files" array,
                    // so the shape stays the same across lakehouses.
                    lhObj["files"] = new JArray();
                }
                else
                {
                    var allowedExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ext in _setting.OneLakeFileExtensions)
                        allowedExts.Add(ext.StartsWith('.') ? ext.Substring(1) : ext);
                    lhObj["files"] = await ListOneLakeFilesAsync(_connectionConfiguration.TenantId, _connectionConfiguration.ClientId,
                                                                 _connectionConfiguration.ClientSecret, filesPath,
                                                                 _setting.RecursionLevel, allowedExts);
                }
            }
            catch (Exception ex) when (ex is not PaginationStoppedException)
            {
                lhObj["files"] = new JArray();
                lhObj["filesErrors"] = new JObject { ["error"] = ex.Message };
            }
        }
    }

    /// <summary>
    /// Logs and records a failure to read the schemas, tables and columns of an item through its SQL endpoint.
    /// </summary>
    private async Task LogSqlMetadataFailure(JObject item, string itemKind, Exception ex)
    {
        var message = $"Workspace {item["workspaceId"]?.Value<string>()}: reading schemas, tables and columns of {itemKind} "
                    + $"'{item["displayName"]?.Value<string>()}' through its SQL endpoint failed ({ex.GetType().Name}: {ex.Message}); "
                    + "failing the run.";
        _logger.LogError(ex, "{Message}", message);
        await _fabricLog.Error(message);
    }

    /// <summary>
    /// Initializes the connection and probes both the Power BI admin API and the Fabric admin API.
    /// </summary>
    public Task TestConnection(CancellationToken ct)
        => MicrosoftFabricConnectionFailure.ExplainAsync(async () =>
        {
            await Initialize(false);
            await SetFabricConnection(false);
            // The Power BI admin API is probed first, so a failure there is reported before the
            // Fabric admin API is tried.
            await ProbePowerBiAdminApi(await CreatePowerBiProbeClient(), ct);
            await ProbeFabricAdminApi(_clientFabric, ct);
        });

    private async Task<PowerBIClient> CreatePowerBiProbeClient()
    {
        var token = await GetPowerBiToken();
        var httpClient = new HttpClient(ProxyHttpClientFactory.GetHandler(_connectionConfiguration.ProxyHost, _connectionConfiguration.ProxyPort), false)
                         {
                             Timeout = ProviderHttpTimeouts.PerAttempt
                         };
        // The HttpClient is created with disposeHandler false, so the handler from
        // ProxyHttpClientFactory is not disposed together with this client.
        return MicrosoftFabricClientFactory.Create(new Uri(BaseApiUrl), token, httpClient, 0);
    }

    internal static async Task ProbePowerBiAdminApi(PowerBIClient client, CancellationToken ct)
    {
        // A page size of 1 is enough to prove admin access while keeping the response minimal.
        await client.Groups.GetGroupsAsAdminAsync(1, cancellationToken: ct);
    }

    internal static async Task ProbeFabricAdminApi(HttpClient client, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.fabric.microsoft.com/v1/admin/workspaces");
        using var response = await client.SendAsync(request, ct);
        // Any non-success status throws here, and ExplainAsync turns it into a connection failure.
        response.EnsureSuccessStatusCode();
    }
}
