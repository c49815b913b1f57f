/*
 * Downloads Tableau metadata with paginated GraphQL queries and writes every response page as JSON
 * under the output directory. DownloadSite starts six downloads at once. Each goes through
 * PaginatedDownload, which loads a query from embedded resources, posts it and passes the raw page
 * to a writer callback. It then follows endCursor until hasNextPage is false or the pagination
 * guard stops it. Writer callbacks may also parse pages to collect ids: objects whose nested
 * fields need more pages, which are then fetched per object, and view and workbook ids, whose
 * preview images are fetched through TableauRestClient.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Clients;

using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Reflection;

public class TableauMetadataClient
{
    readonly ILogger<TableauMetadataClient> _logger;
    readonly HttpClient _client;
    readonly Assembly _assembly;
    readonly string _metadataUrl;
    readonly string _outputPath;
    readonly TableauRestClient _restClient;
    readonly ProviderIngestionLog _ingestionLog;
    /// <summary>
    /// Used for both the outer and the nested page size in every query's variables.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>
    /// A fresh cancellation source with this limit is made for each page request, so the five
    /// minutes apply per request, not per download.
    /// </summary>
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    static string ViewImagePath(string siteId, string workbookId, string viewId) => $"/sites/{siteId}/workbooks/{workbookId}/views/{viewId}/previewImage";

    public TableauMetadataClient(
        ILogger<TableauMetadataClient> logger,
        HttpClient client,
        TableauRestClient restClient,
        string host,
        string outputPath,
        IIngestionLogger ingestionLogger)
    {
        _logger = logger;
        _ingestionLog = new ProviderIngestionLog(ingestionLogger, logger, "Tableau");
        _client = client;
        _assembly = Assembly.GetExecutingAssembly();
        _metadataUrl = host + "/api/metadata/graphql";
        _outputPath = outputPath;
        _restClient = restClient;
    }

    /// <summary>
    /// The six tasks share the HttpClient and the REST client; the returned task faults if any of
    /// them throws, once all have finished.
    /// </summary>
    public Task DownloadSite(string siteId)
    {
        var tasks = new[]
        {
            BasicDownload(Queries.Users),
            DownloadDashboards(siteId),
            DownloadWorksheets(siteId),
            BasicDownload(Queries.Databases),
            DownloadWithFields(Queries.Tables, Queries.TableColumns),
            DownloadWithFields(Queries.Datasources, Queries.DatasourceFields)
        };

        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Images are requested only after every dashboard page is fetched, because the view list is
    /// filled by the page callback.
    /// </summary>
    async private Task DownloadDashboards(string siteId)
    {
        var views = new List<(string ViewId, string WorkbookId)>();
        await BasicDownload(Queries.Dashboards, page =>
        {
            views.AddRange(ViewsOnPage(page, "data.dashboardsConnection.nodes"));
        });
        await DownloadViewImages(siteId, views);
    }

    async private Task DownloadWorksheets(string siteId)
    {
        var views = new List<(string ViewId, string WorkbookId)>();
        await DownloadWithFields(Queries.Worksheets, Queries.WorksheetFields, page =>
        {
            // Sheets with no luid are dropped so no image path is built with an empty view id.
            views.AddRange(ViewsOnPage(page, "data.sheetsConnection.nodes")
                .Where(view => !string.IsNullOrEmpty(view.ViewId)));
        });
        await DownloadViewImages(siteId, views);
    }

    /// <summary>
    /// A page with no array at nodesPath yields no views.
    /// </summary>
    static IEnumerable<(string ViewId, string WorkbookId)> ViewsOnPage(JObject page, string nodesPath)
    {
        return ((page.SelectToken(nodesPath) as JArray) ?? [])
            .Select(node => (ViewId: node.Value<string>("luid"), WorkbookId: node["workbook"].Value<string>("luid")));
    }

    Task DownloadViewImages(string siteId, IEnumerable<(string ViewId, string WorkbookId)> views)
    {
        return Parallel.ForEachAsync(views, async (view, _) =>
        {
            await _restClient.DownloadImage(ViewImagePath(siteId, view.WorkbookId, view.ViewId), view.ViewId);
        });
    }

    /// <summary>
    /// Pages through objectQuery first, recording ids whose nested field connection reports
    /// hasNextPage, then pages through fieldQuery once per recorded id, passing the id as a
    /// variable.
    /// </summary>
    internal async Task DownloadWithFields(string objectQuery, string fieldQuery, Action<JObject>? collect = null)
    {
        // A set, so an id that appears on several pages is fetched only once.
        var objectIds = new HashSet<string>();
        await PaginatedDownload(objectQuery, PageWriter(GetTargetDir(objectQuery), objectQuery, page =>
        {
            objectIds.UnionWith(ObjectsWithMoreFields(page, objectQuery));
            collect?.Invoke(page);
        }));

        foreach (var objectId in objectIds)
        {
            // The id is sanitized and resolved inside outputPath/fieldQuery before it becomes a
            // directory name.
            var workingTargetDir = PathContainment.Resolve(Path.Join(_outputPath, fieldQuery), PathContainment.SanitizeComponent(objectId));
            Directory.CreateDirectory(workingTargetDir);
            await PaginatedDownload(fieldQuery, PageWriter(workingTargetDir,fieldQuery), objectId);
        }
    }

    /// <summary>
    /// Lazily yields ids; nodes whose nested hasNextPage is missing or false are skipped.
    /// </summary>
    static IEnumerable<string> ObjectsWithMoreFields(JObject page, string objectQuery)
    {
        var objectNodes = page.ApplyJsonPath(Queries.NodesPath[objectQuery]) ?? new JArray();
        foreach (var node in objectNodes)
        {
            if (SafeJson.Obj(node.ApplyJsonPath(Queries.NestedPageInfoPath[objectQuery]))?["hasNextPage"]?.Val<bool>() == true)
            {
                yield return node.Value<string>("id");
            }
        }
    }

    /// <summary>
    /// The callback writes metadata-{query}-{index}.json first and only then parses the text for
    /// collect.
    /// </summary>
    static Func<string, int, Task> PageWriter(string targetDirectory, string queryName, Action<JObject>? collect = null)
    {
        return async (responseText, pageIndex) =>
        {
            await File.WriteAllTextAsync(PathContainment.Resolve(targetDirectory, $"metadata-{queryName}-{pageIndex}.json"), responseText);
            collect?.Invoke(JObject.Parse(responseText));
        };
    }

    string GetTargetDir(string queryName)
    {
        var _targetDirectory = Path.Join(_outputPath, queryName);
        Directory.CreateDirectory(_targetDirectory);
        return _targetDirectory;
    }

    private Task<int> BasicDownload(string queryName, Action<JObject>? collect = null)
    {
        return PaginatedDownload(queryName, PageWriter(GetTargetDir(queryName), queryName, collect));
    }

    /// <summary>
    /// The resource is read again on every call, once per page. An empty cursor or id leaves that
    /// variable unassigned, so the first page carries no cursor.
    /// </summary>
    async private Task<string> LoadGraphqlQuery(string queryName, string cursor = "", string id = "")
    {
        var file = _assembly.GetManifestResourceStream("Torlatro.Ingestion.Core.Provider.Resources.Tableau." + queryName + ".graphql")
            ?? throw new Exception($"Could not find {queryName} query in resources.");
        using var textStreamReader = new StreamReader(file);
        string queryTextRaw = await textStreamReader.ReadToEndAsync();

        var variables = new MetadataVariables
        {
            PageSize = PageSize,
            NestedPageSize = PageSize,
        };

        if (!string.IsNullOrEmpty(cursor))
        {
            variables.Cursor = cursor;
        }
        if (!string.IsNullOrEmpty(id))
        {
            variables.Id = id;
        }

        var requestToBeSend = new MetadataQuery
        {
            Query = queryTextRaw,
            Variables = variables
        };

        return JsonConvert.SerializeObject(requestToBeSend);
    }  

    async private Task<int> PaginatedDownload(string queryName, Func<string, int, Task> onPage, string id = "")
    {
        _logger.LogDebug("Paginated downloading query '{@QueryName}'", queryName);

        string paginationCursor = "";
        int totalPages = 0;
        var guard = new PaginationGuard(queryName, paginationCursor);

        while (true)
        {
            using var cts = new CancellationTokenSource(DefaultTimeout);
            string serializedQuery = await LoadGraphqlQuery(queryName, paginationCursor, id);
            var response = await SendHttpMessage(serializedQuery, cts);
            // The body is read before the status check so that it can go into the error message.
            string responseText = await response.Content.ReadAsStringAsync(CancellationToken.None);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"Could not fetch data for {queryName}. Received response code {response.StatusCode} with following body: \n{responseText}");
            }

            _logger.LogDebug("Downloaded '{@QueryName}', page {@PageNum}, cursor {@Cursor}", queryName, totalPages, paginationCursor);

            var parsedResp = JObject.Parse(responseText);
            // Errors may come back with status 200; any errors entry aborts the whole query with
            // the first message.
            if (parsedResp.TryGetValue("errors", out var errors))
            {                
                throw new Exception("Could not download " + queryName + ". " + errors[0]?.Value<string>("message"));
            }

            // Indices start at 0; the page is written before its page info is checked, so the last
            // page is saved too.
            await onPage(responseText, totalPages++);

            var pageInfo = SafeJson.Obj(parsedResp.ApplyJsonPath(Queries.PageInfoPaths[queryName]));
            // Missing page info or a hasNextPage that is not true ends the loop normally.
            if (pageInfo?["hasNextPage"]?.Val<bool>() != true) break;

            var nextCursor = pageInfo?["endCursor"]?.ToString() ?? "";
            // The guard gets this page's node count and the cursor about to be used. Any other
            // verdict than Continue ends the loop after ThrowIfStopped, which may throw.
            var verdict = guard.Next(CountNodes(parsedResp, queryName), nextCursor);
            if (verdict != PageVerdict.Continue)
            {
                await _ingestionLog.ThrowIfStopped(guard, verdict);
                break;
            }
            paginationCursor = nextCursor;
        }

        return totalPages;
    }

    static int CountNodes(JObject page, string queryName)
    {
        // Replaces the last segment of the page-info path with nodes and counts that array; a
        // missing array counts as 0.
        var parentPath = Queries.PageInfoPaths[queryName][..^1].Append("nodes");
        return (page.ApplyJsonPath(parentPath) as JArray)?.Count ?? 0;
    }

    async private Task<HttpResponseMessage> SendHttpMessage(string query, CancellationTokenSource cts)
    {        
        // The token covers only this call; the caller reads the body afterwards with
        // CancellationToken.None.
        return await _client.PostAsync(_metadataUrl, new StringContent(query, System.Text.Encoding.UTF8, "application/json"), cts.Token);        
    }
}
