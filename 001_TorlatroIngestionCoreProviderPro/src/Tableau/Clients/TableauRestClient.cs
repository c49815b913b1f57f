/*
 * Downloads Tableau REST listings and preview images into the output directory. DownloadSite
 * fetches projects, workbooks and data sources at once. Each listing is requested page by page
 * using the pagination block of its first page, and every page is written as
 * rest-{entity}-{index}.json. Workbook ids from those pages, and view paths from
 * TableauMetadataClient, go to DownloadImage. It writes PNGs through a partial file under a limit
 * of eight concurrent requests and updates counters that LogImageDownloadSummary reports.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Clients;

using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Net;

public sealed class TableauRestClient
{
    /// <summary>
    /// Caps concurrent image requests across workbook and view images; further callers wait on
    /// _imageSlots.
    /// </summary>
    const int ImageDownloadConcurrency = 8;

    readonly ILogger<TableauRestClient> _logger;
    readonly string _restApiBase;
    readonly string _outputPath;
    readonly bool _downloadImages;
    readonly string _targetDirectory;
    readonly HttpClient _client;
    readonly ProviderIngestionLog _ingestionLog;

    readonly SemaphoreSlim _imageSlots = new(ImageDownloadConcurrency);
    /// <summary>
    /// Changed with Interlocked because images download concurrently; the success count is derived
    /// from these three counters.
    /// </summary>
    int _imagesAttempted;
    int _imagesNotFound;
    int _imagesFailed;

    public TableauRestClient(
        ILogger<TableauRestClient> logger,
        string host,
        HttpClient client,
        string outputPath,
        bool downloadImages,
        IIngestionLogger ingestionLogger)
    {        
        _restApiBase = host + "/api/3.7";
        _logger = logger;
        _ingestionLog = new ProviderIngestionLog(ingestionLogger, logger, "Tableau");
        _client = client;
        _outputPath = outputPath;
        _downloadImages = downloadImages;

        // The images directory is created even when downloadImages is false.
        _targetDirectory = Path.Join(_outputPath, "images");
        Directory.CreateDirectory(_targetDirectory);
    }

    public Task DownloadSite(string siteId)
    {
        var tasks = new[]
        {
            BasicDownload(_restApiBase + EndpointProjects(siteId), TableauEntity.Projects, "projects.project"),
            DownloadWorkbooks(siteId),
            BasicDownload(_restApiBase + EndpointDataSources(siteId), TableauEntity.DataSources, "datasources.datasource")
        };

        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Returns without a request or a counted attempt when images are off or the PNG already
    /// exists, so reruns skip finished images.
    /// </summary>
    async public Task DownloadImage(string urlPath, string id)
    {
        var imageUrl = _restApiBase + urlPath;
        var path = PathContainment.Resolve(_targetDirectory, $"{id}.png");
        if (!_downloadImages || File.Exists(path))
        {
            return;
        }

        // Bytes go to this file and are moved to path only when complete, so an interrupted
        // download never leaves a file that the existence check would skip.
        var partialPath = path + ".partial";
        // Counted before waiting for a slot, so queued downloads are already included in
        // attempted.
        Interlocked.Increment(ref _imagesAttempted);

        await _imageSlots.WaitAsync();
        try
        {
            _logger.LogDebug("Downloading image {ImageUrl} to {Path}", imageUrl, path);
            await DownloadToFile(imageUrl, path, partialPath);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            Interlocked.Increment(ref _imagesNotFound);
            _logger.LogDebug("Tableau has no preview image for {Id} (404)", id);
            DeletePartial(partialPath);
        }
        catch (Exception exception)
        {
            Interlocked.Increment(ref _imagesFailed);
            _logger.LogWarning("Failed to download Tableau image {Id}: {Message}", id, exception.Message);            
            DeletePartial(partialPath);
        }
        finally
        {
            _imageSlots.Release();
        }
    }

    /// <summary>
    /// Example: 10 attempted, 2 not found and 1 failed give 7 succeeded plus a logged and an
    /// ingestion warning. With 0 failed only an information line is written, and with 0 attempted
    /// nothing is written.
    /// </summary>
    async public Task LogImageDownloadSummary()
    {
        var attempted = _imagesAttempted;
        if (attempted == 0) return;

        var notFound = _imagesNotFound;
        var failed = _imagesFailed;
        var succeeded = attempted - notFound - failed;

        if (failed > 0)
        {
            _logger.LogWarning("Image download summary: {Succeeded}/{Attempted} succeeded, {NotFound} without preview (404), {Failed} failed", succeeded, attempted, notFound, failed);
            await _ingestionLog.Warning($"{failed} of {attempted} Tableau preview images could not be downloaded and were skipped.");
        }
        else
        {
            _logger.LogInformation("Image download summary: {Succeeded}/{Attempted} succeeded, {NotFound} without preview (404)", succeeded, attempted, notFound);
        }
    }

    async private Task DownloadToFile(string imageUrl, string path, string partialPath)
    {
        using var response = await _client.GetAsync(imageUrl);
        response.EnsureSuccessStatusCode();
        await using (var file = new FileStream(partialPath, FileMode.Create, FileAccess.Write))
        {
            await response.Content.CopyToAsync(file);
        }

        File.Move(partialPath, path, overwrite: true);
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception leaves DownloadImage, though
    /// its finally block still releases the slot.
    /// </summary>
    void DeletePartial(string partialPath)
    {
        try
        {
            File.Delete(partialPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "Could not delete partial image {Path}", partialPath);
        }
    }

    async private Task DownloadWorkbooks(string siteId)
    {
        var workbookIds = new List<string>();
        await BasicDownload(_restApiBase + EndpointWorkbooks(siteId), TableauEntity.Workbooks, "workbooks.workbook", page =>
        {
            workbookIds.AddRange(Items(page, "workbooks.workbook").Select(workbook => workbook.Value<string>("id")));
        });
        // All image tasks start at once, and the semaphore throttles the HTTP calls.
        await Task.WhenAll(workbookIds.Select(id => DownloadImage(EndpointWorkbookImage(siteId, id), id)));
    }

    async private Task BasicDownload(string url, string queryName, string itemsPath, Action<JObject>? collect = null)
    {
        var targetDirectory = Path.Join(_outputPath, queryName);
        Directory.CreateDirectory(targetDirectory);

        await PaginatedDownload(url, queryName, itemsPath, async (responseText, pageIndex) =>
        {
            await File.WriteAllTextAsync(PathContainment.Resolve(targetDirectory, $"rest-{queryName}-{pageIndex}.json"), responseText);
            collect?.Invoke(JObject.Parse(responseText));
        });
    }

    async private Task<string> GetPage(string url, string queryName)
    {
        var pageResponse = await _client.GetAsync(url);
        var pageRequestText = await pageResponse.Content.ReadAsStringAsync();
        if (pageResponse.StatusCode != HttpStatusCode.OK)
        {
            throw new Exception($"Could not fetch data for {queryName}. Received response code {pageResponse.StatusCode} with following body: \n{pageRequestText}");
        }

        return pageRequestText;
    }

    async private Task PaginatedDownload(string url, string queryName, string itemsPath, Func<string, int, Task> onPage)
    {
        _logger.LogDebug("Rest client: PaginatedDownload ({@Url})", url);

        string responseText = await GetPage(url, queryName);
        JObject parsedResp = JObject.Parse(responseText);

        // The first page is written even when totalAvailable reports no items.
        await onPage(responseText, 0);

        var totalAvailable = parsedResp.SelectToken("pagination.totalAvailable")?.Val<int>() ?? 0;
        // A missing pageSize becomes 1 and values are floored at 1, so the division never divides
        // by zero; a missing totalAvailable gives 0 pages.
        float pageSize = Math.Max(parsedResp.SelectToken("pagination.pageSize")?.Val<float>() ?? 1, 1);
        // Example: totalAvailable 250 and pageSize 100 give ceil(2.5) = 3, so pages 2 and 3 are
        // fetched and written with indices 1 and 2.
        int pageCount = (int)Math.Ceiling(totalAvailable / pageSize);

        // Each step passes the guard the previous page's item count and the next page number as
        // its cursor.
        var guard = new PaginationGuard(queryName, "1");
        int previousNodes = Items(parsedResp, itemsPath).Count();

        for (int i = 2; i <= pageCount; i++)
        {
            var verdict = guard.Next(previousNodes, i.ToString(CultureInfo.InvariantCulture));
            if (verdict != PageVerdict.Continue)
            {
                await _ingestionLog.ThrowIfStopped(guard, verdict);
                break;
            }

            // Appending with & works because every endpoint already carries a fields query string.
            var nextPage = await GetPage(url + $"&pageNumber={i}", queryName);
            await onPage(nextPage, i - 1);

            previousNodes = Items(JObject.Parse(nextPage), itemsPath).Count();
        }
    }

    static IEnumerable<JToken> Items(JObject page, string itemsPath)
    {
        return page.SelectToken(itemsPath) as JArray ?? [];
    }

    static string EndpointProjects(string site) => "/sites/" + site + "/projects?fields=_default_";
    static string EndpointWorkbooks(string site) => "/sites/" + site + "/workbooks?fields=_default_";
    static string EndpointDataSources(string site) => "/sites/" + site + "/datasources?fields=_default_";
    static string EndpointWorkbookImage(string site, string workbook) => $"/sites/{site}/workbooks/{workbook}/previewImage";
}
