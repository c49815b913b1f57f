/*
 * Fetches one app's metadata over its own engine websocket session. It opens the document, reads
 * the app layout, then walks the sheets and each sheet's chart children, then the load model's
 * tables. All requests run one after another on the same connection. Each GetObject or GetChild is
 * followed by GetLayout and later by exactly one PopHandle, and nested chart lookups happen while
 * the sheet is still open. Any failure is logged and rethrown, and the connection is always
 * closed.
 */
using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

public class WebsocketWrapper
{
    private readonly ILogger _logger;
    private readonly QlikConnectionOptions _connectionOptions;
    /// <summary>
    /// Passed into every connection this class creates, and null when none was given.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    public WebsocketWrapper(QlikConnectionOptions connectionOptions, ILoggerFactory loggerFactory, HttpMessageHandler? handler = null)
    {
        _handler = handler;
        _connectionOptions = connectionOptions;
        _logger = loggerFactory.CreateLogger<WebsocketWrapper>();
    }

    public async Task<AppMetadata?> GetApp(string appId)
    {
        // Stays null only on paths that rethrow, so a normal return always carries metadata.
        AppMetadata? appMetadata = null;

        // A new connection is made for each call, so calls never share a socket.
        var websocketConnection = new WebsocketConnection(_connectionOptions.Host, _connectionOptions.Token, appId, handler: _handler);
        try
        {
            await websocketConnection.ConnectAsync();

            await websocketConnection.WebsocketSendRequest("OpenDoc", new JObject { { "qDocName", appId } });

            var appResponse = await websocketConnection.WebsocketSendRequest("GetAppLayout");
            var appDef = SafeJson.Obj(appResponse["qLayout"]);
            // A missing qLayout throws here. The catch below logs the error and rethrows it, and
            // finally still closes the connection.
            var app = appDef?.ToObject<App>() ?? throw new Exception("Missing qLayout in the response.");

            _logger.LogInformation("Loading Sheets & Tables for app {AppId}", appId);
            // Sheets are read before tables on the same connection. Each helper pops the handles
            // it opens, so the order does not leave stray handles behind.
            var sheets = await GetSheets(websocketConnection, appId);

            var tables = await GetTables(websocketConnection, appId);

            appMetadata = new AppMetadata { App = app, Sheets = sheets, Tables = tables };
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to fetch app with id {AppId}: {ExMessage}", appId, e.Message);
            // A bare throw keeps the original stack trace.
            throw;
        }
        finally
        {
            // Runs on both success and failure.
            await websocketConnection.CloseAsync();
        }

        return appMetadata;
    }

    private static async Task<List<QTable>> GetTables(WebsocketConnection websocketConnection, string appId)
    {
        // Opens the LoadModel object, passing its id as a positional argument.
        await websocketConnection.WebsocketSendRequest("GetObject", JArray.Parse("[\"LoadModel\"]"));
        var tables = await websocketConnection.WebsocketSendRequest("GetLayout");
        var tablesList = new List<QTable>();
        // A missing or non-array tables token gives an empty list instead of failing.
        var tablesArray = tables.SelectToken("qLayout.tables") as JArray ?? [];

        foreach (var tableToken in tablesArray)
        {
            var table = tableToken.ToObject<QTable>()!;
            // AppId is set before the fields are stamped, because UniqueId includes it. Otherwise
            // every TableId would start with "-".
            table.AppId = appId;
            foreach (var field in table.Fields ?? new List<Field>())
            {
                // Each field takes its table's key, for example "a1-c9-Sales".
                field.TableId = table.UniqueId;
            }

            tablesList.Add(table);
        }

        // Pops the LoadModel handle opened at the top.
        websocketConnection.PopHandle();
        return tablesList;
    }

    /// <summary>
    /// Opens a child by id, reads its layout and pops before returning. It returns null when there
    /// is no layout object.
    /// </summary>
    private async Task<Chart?> GetChart(WebsocketConnection websocketConnection, string chartId)
    {
        await websocketConnection.WebsocketSendRequest("GetChild", new JObject { { "qId", chartId } });
        var getLayoutResponse = await websocketConnection.WebsocketSendRequest("GetLayout");
        var chartDef = SafeJson.Obj(getLayoutResponse["qLayout"]);
        websocketConnection.PopHandle();
        return chartDef?.ToObject<Chart>();
    }

    private async Task<List<Sheet>> GetSheets(WebsocketConnection websocketConnection, string appId)
    {
        // Asks only for objects of type sheet.
        var getObjectsResponse =
            await websocketConnection.WebsocketSendRequest("GetObjects", JObject.Parse("{\"qOptions\": {\"qTypes\": [\"sheet\"]}}"));
        var sheets = new List<Sheet>();
        foreach (var item in getObjectsResponse["qList"] as JArray ?? [])
        {
            string? qId = SafeJson.Obj(item["qInfo"])?["qId"]?.ToString();

            // Entries without an id are skipped before anything is opened, so there is nothing to
            // pop.
            if (string.IsNullOrEmpty(qId))
            {
                continue;
            }

            await websocketConnection.WebsocketSendRequest("GetObject", new JObject { { "qId", qId } });
            var layoutResponse = await websocketConnection.WebsocketSendRequest("GetLayout");
            var sheetDef = SafeJson.Obj(layoutResponse["qLayout"]);
            var sheet = sheetDef?.ToObject<Sheet>();
            if (sheet == null)
            {
                // Pops even when the layout fails to deserialize, so every opened object still
                // gets its PopHandle.
                websocketConnection.PopHandle();
                continue;
            }

            sheet.AppId = appId;
            var charts = new List<Chart>();
            // Chart ids come from the sheet layout's qChildList.qItems. GetChart runs while the
            // sheet is still open, so each child is requested under that sheet.
            var items = SafeJson.Obj(sheetDef?["qChildList"])?["qItems"];
            if (items != null)
            {
                foreach (var child in items)
                {
                    string? chartId = SafeJson.Obj(child["qInfo"])?["qId"]?.ToString();

                    if (string.IsNullOrEmpty(chartId))
                    {
                        continue;
                    }

                    var chart = await GetChart(websocketConnection, chartId);
                    if (chart != null)
                    {
                        charts.Add(chart);
                    }
                }
            }

            // Replaces any charts that came from deserialization with the ones just fetched.
            sheet.charts = charts;

            // The sheet's handle is popped only after all of its children have been fetched and
            // popped.
            websocketConnection.PopHandle();
            sheets.Add(sheet);
        }

        return sheets;
    }
}
