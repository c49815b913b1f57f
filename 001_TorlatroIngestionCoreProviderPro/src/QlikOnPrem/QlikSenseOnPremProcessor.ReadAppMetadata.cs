/*
 * Gathers one Qlik Sense app's catalogue metadata by mixing a metadata-API data-model read with a
 * single engine WebSocket session. The data-model result is read first: it decides whether the
 * document is opened without data, can supply the tables, and can mark the app forbidden. Once the
 * engine hands back an app handle, the method reads the script and lineage, then walks
 * session-object lists for sheets (and optionally charts), master measures, master dimensions,
 * variables and bookmarks, and packs them into one AppMetadata. Script and lineage rejections are
 * tolerated, while most other failures are logged and rethrown. The engine connection opened here
 * is closed and disposed in the outer finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem
{
    public partial class QlikSenseOnPremProcessor
    {
        /// <summary>
        /// Opens one app on the engine and reads its script, lineage, tables, sheets with charts, master items, variables and bookmarks.
        /// Returns null when OpenDoc yields no handle. The engine connection is always closed.
        /// </summary>
        private async Task<AppMetadata?> ReadAppMetadata(QlikApp app, CancellationToken ct)
        {
            // Declared outside both try blocks so the finally can reach it; it stays null if the
            // failure happens before the connector returns, and then there is nothing to close.
            EngineWebSocketClient? engine = null;
            try
            {
                // Wraps all engine work so that any failure can be logged as a run failure and
                // rethrown. The exception filter on the catch below lets access-denied and
                // out-of-memory failures pass through without that error log.
                try
                {
                    // The metadata-API result is read before the engine session is opened. Three
                    // of its values are used later: OpenWithoutData sets qNoData, Forbidden aborts
                    // after the open, and Tables replaces the engine table read when it is not
                    // null.
                    var dataModel = await this.ReadDataModelFromMetadataApi(app, ct);
                    engine = await this.AppEngineConnector(app.Id, ct);

                    var openArgs = new JObject { { "qDocName", app.Id } };
                    if (dataModel.OpenWithoutData)
                    {
                        openArgs["qNoData"] = true;
                    }

                    // Handle -1 sends OpenDoc to the global engine context, since no app handle
                    // exists yet. Every later app-level request reuses the handle returned here.
                    var opened = await engine.SendRequestAsync("OpenDoc", openArgs, -1, ct);
                    // The open is counted before the handle is checked, so an OpenDoc that yields
                    // no handle is still counted.
                    this.CountOpen(dataModel.OpenWithoutData);
                    // A missing or unreadable qReturn.qHandle falls back to -1, the same value
                    // that marks failure on the next line.
                    int appHandle = SafeJson.Val<int>(opened.SelectToken("qReturn.qHandle")) ?? -1;
                    if (appHandle == -1)
                    {
                        this._logger.LogWarning("OpenDoc returned no handle for app {AppId}", app.Id);
                        return null;
                    }

                    // The forbidden check comes only after the document is open. The exception it
                    // throws lands in the catch at the end of the method and is rethrown from
                    // there.
                    if (dataModel.Forbidden is { } forbiddenStatus)
                    {
                        throw new InvalidOperationException(MetadataForbiddenMessage(app, forbiddenStatus));
                    }

                    // These defaults are what gets returned when the script is rejected, when
                    // neither script setting is on, or when include resolution is off (rawScript
                    // stays null, and includes keeps its empty stats).
                    JArray? lineage = null;
                    var scriptSections = new List<QlikScriptSection>();
                    // Table sources are keyed without regard to case; this dictionary is replaced
                    // wholesale by the parser's own dictionary whenever the script is parsed.
                    var tableSources = new Dictionary<string, QlikScriptTableSource>(StringComparer.OrdinalIgnoreCase);
                    var storeTargets = new List<QlikScriptStoreTarget>();
                    var residentLoads = new List<QlikScriptResidentLoad>();
                    var includes = new QlikIncludeStats();
                    string? rawScript = null;
                    // Filled by the include-reader callback during resolution, keyed by include
                    // path without regard to case, and returned as IncludeContents.
                    var includeContents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var sqlSources = new List<QlikScriptSqlSource>();
                    var fileSources = new List<QlikScriptFileSource>();
                    var fileReads = new List<QlikScriptFileSource>();

                    var appLayoutResult = await engine.SendRequestAsync("GetAppLayout", null, appHandle, ct);
                    var appLayout = SafeJson.Obj(appLayoutResult["qLayout"]);
                    // HasScript defaults to false when the layout or its qHasScript flag is
                    // missing; it is then used below to decide whether an empty script still
                    // counts as read.
                    app.HasScript = SafeJson.Val<bool>(appLayout?["qHasScript"]) ?? false;

                    try
                    {
                        var scriptResult = await engine.SendRequestAsync("GetScript", null, appHandle, ct);
                        // A missing qScript becomes an empty string, so the counts below still
                        // run.
                        string script = scriptResult["qScript"]?.ToString() ?? "";
                        // Counts newlines plus one, so an empty script gives 1 and "a\nb" gives 2.
                        app.LoadScriptLineCount = script.Count(c => c == '\n') + 1;
                        // Section access is judged only when there is script text, or when the app
                        // reports no script (so empty really means empty). When HasScript is true
                        // but the text comes back empty, HasSectionAccess keeps whatever value the
                        // app already held.
                        if (script.Length > 0 || !app.HasScript)
                        {
                            app.HasSectionAccess = QlikSenseOnPremScriptParser.HasSectionAccess(script);
                        }

                        // Each "///$tab " marker starts a section, and text before the first
                        // marker is not counted. For example, "x///$tab A\n..///$tab B\n.." splits
                        // into 3 pieces, giving a section count of 2.
                        var tabs = script.Split("///$tab ", StringSplitOptions.None);
                        app.LoadScriptSectionCount = Math.Max(tabs.Length - 1, 0);

                        // Parsing runs only when the sections or the lineage output needs it;
                        // otherwise the empty defaults above are returned.
                        if (this._settings.EmitScriptSections || this._settings.EmitSourceLineage)
                        {
                            string resolvedScript = script;
                            // Include resolution inlines included files before parsing. The
                            // callback reads each file through the same engine session and app
                            // handle, and records its text in includeContents.
                            if (this._settings.ResolveIncludes)
                            {
                                // The lambda captures this local string rather than the app
                                // object.
                                string appId = app.Id;
                                (resolvedScript, includes) = await QlikScriptIncludeResolver.ResolveAsync(
                                    script,
                                    (path, token) => this.ReadIncludeFileAsync(engine, appHandle, appId, path, includeContents, token),
                                    ct,
                                    this._pinned);
                                // The unresolved text is returned as RawScript only when includes
                                // were resolved.
                                rawScript = script;
                                // An included file can bring in a section-access block, so a false
                                // result is raised to true when the resolved text contains one. A
                                // value that was never set is left as it is.
                                if (app.HasSectionAccess == false && QlikSenseOnPremScriptParser.HasSectionAccess(resolvedScript))
                                {
                                    app.HasSectionAccess = true;
                                }
                            }

                            // Sources, stores and resident loads come from the resolved text, so
                            // references inside included files are captured. The corpus receives
                            // both the raw and the resolved script.
                            var parsed = this.ParseScript(resolvedScript);
                            this._corpus?.AddAppScript(app.Id, script, resolvedScript);
                            tableSources = parsed.TableSources;
                            sqlSources = parsed.SqlSources;
                            fileSources = parsed.FileSources;
                            fileReads = parsed.FileReads;
                            storeTargets = parsed.StoreTargets;
                            residentLoads = parsed.ResidentLoads;
                        }

                        if (this._settings.EmitScriptSections)
                        {
                            // Sections are parsed from the unresolved script, so they follow the
                            // app's own tabs and not the inlined include text.
                            scriptSections = QlikSenseOnPremScriptParser.ParseScriptSections(script, app.Id);
                        }
                    }
                    catch (QlikEngineRequestException ex)
                    {
                        // Only an engine rejection of the script read is tolerated: the app
                        // continues with the defaults above, plus any counts already set. Other
                        // exceptions reach the outer catch.
                        this._logger.LogWarning(ex, "GetScript rejected for {AppId}; the app is catalogued without its load script.", app.Id);
                    }

                    try
                    {
                        // Lineage is optional in the same way as the script. A rejection leaves
                        // lineage null and LineageCount unchanged.
                        var lineageResult = await engine.SendRequestAsync("GetLineage", null, appHandle, ct);
                        // A qLineage that is missing or not an array gives null, and LineageCount
                        // then becomes 0.
                        lineage = lineageResult["qLineage"] as JArray;
                        this._corpus?.AddAppLineage(app.Id, lineage);
                        app.LineageCount = lineage?.Count ?? 0;
                    }
                    catch (QlikEngineRequestException ex)
                    {
                        this._logger.LogWarning(ex, "GetLineage rejected for {AppId}; the app is catalogued without its source references.", app.Id);
                    }

                    // Tables from the metadata API win. The engine read of tables and keys runs
                    // only when that result is null.
                    var tables = dataModel.Tables ?? await this.ReadTablesAndKeys(engine, appHandle, app, ct);

                    var sheets = new List<QlikSheet>();
                    try
                    {
                        // The list definition maps each property path into the item's qData under
                        // the given key, so each sheet row carries its title, cells, grid size,
                        // rank and show condition without a separate GetObject call per sheet.
                        var sheetListDef = JObject.Parse("""
                            {
                                "qInfo": {"qType": "SheetList"},
                                "qAppObjectListDef": {
                                    "qType": "sheet",
                                    "qData": {
                                        "title": "/qMetaDef/title",
                                        "description": "/qMetaDef/description",
                                        "cells": "/cells",
                                        "rank": "/rank",
                                        "columns": "/columns",
                                        "rows": "/rows",
                                        "showCondition": "/showCondition"
                                    }
                                }
                            }
                            """);
                        var created = await engine.SendRequestAsync("CreateSessionObject", new JArray { sheetListDef }, appHandle, ct);
                        // The session-object handle defaults to -1 when missing, and GetLayout is
                        // sent to whatever handle results.
                        int listHandle = SafeJson.Val<int>(created.SelectToken("qReturn.qHandle")) ?? -1;
                        var listLayout = await engine.SendRequestAsync("GetLayout", null, listHandle, ct);

                        // A missing item array is treated as empty, which yields no sheets rather
                        // than an error.
                        foreach (var item in listLayout.SelectToken("qLayout.qAppObjectList.qItems") as JArray ?? new JArray())
                        {
                            string? sheetId = SafeJson.Obj(item["qInfo"])?["qId"]?.ToString();
                            // Sheets without an id are skipped, because every chart and the sheet
                            // record itself are keyed by it.
                            if (string.IsNullOrEmpty(sheetId))
                            {
                                continue;
                            }

                            var meta = SafeJson.Obj(item["qMeta"]);
                            var data = SafeJson.Obj(item["qData"]);
                            var cells = data?["cells"] as JArray ?? new JArray();
                            // Title and description come from qMeta first and fall back to the
                            // mapped qData values. VisualizationCount counts every cell, including
                            // cells later skipped for having no name.
                            var sheet = new QlikSheet
                            {
                                AppId = app.Id,
                                SheetId = sheetId,
                                Title = meta?["title"]?.ToString() ?? data?["title"]?.ToString(),
                                Description = meta?["description"]?.ToString() ?? data?["description"]?.ToString(),
                                OwnerId = meta?["owner"]?.ToString(),
                                Published = SafeJson.Val<bool>(meta?["published"]) ?? false,
                                Approved = SafeJson.Val<bool>(meta?["approved"]) ?? false,
                                Rank = SafeJson.Val<int>(data?["rank"]),
                                Columns = SafeJson.Val<int>(data?["columns"]) ?? 0,
                                Rows = SafeJson.Val<int>(data?["rows"]) ?? 0,
                                VisualizationCount = cells.Count,
                                ShowCondition = ShowConditionText(data?["showCondition"]),
                            };

                            // With chart reading off, the sheet is kept with an empty chart list,
                            // while its cell count is still recorded.
                            if (!this.ReadsCharts)
                            {
                                sheets.Add(sheet);
                                continue;
                            }

                            // Each named cell becomes one chart; the cell's type is kept as given,
                            // or "unknown" when it is missing.
                            foreach (var cell in cells)
                            {
                                string? chartId = cell["name"]?.ToString();
                                string chartType = cell["type"]?.ToString() ?? "unknown";
                                if (string.IsNullOrEmpty(chartId))
                                {
                                    continue;
                                }

                                var chart = new QlikChart
                                {
                                    AppId = app.Id,
                                    SheetId = sheetId,
                                    ChartId = chartId,
                                    ChartType = chartType,
                                };

                                // Failures for a single chart are logged at debug level only. The
                                // chart is still added with its id and type, so one bad object
                                // never drops its sheet.
                                try
                                {
                                    var objectResult = await engine.SendRequestAsync("GetObject", new JArray { chartId }, appHandle, ct);
                                    int objectHandle = SafeJson.Val<int>(objectResult.SelectToken("qReturn.qHandle")) ?? -1;
                                    // Without an object handle the bare chart is added here. The
                                    // continue skips the Add at the end of the loop, so the chart
                                    // is not added twice.
                                    if (objectHandle == -1)
                                    {
                                        sheet.Charts.Add(chart);
                                        continue;
                                    }

                                    var propertiesResult = await engine.SendRequestAsync("GetProperties", null, objectHandle, ct);
                                    var properties = SafeJson.Obj(propertiesResult["qProp"]);
                                    var metaDef = SafeJson.Obj(properties?["qMetaDef"]);
                                    chart.Title = metaDef?["title"]?.ToString();
                                    chart.Description = metaDef?["description"]?.ToString();
                                    // The generated visualization type is copied only when present
                                    // and non-empty; otherwise ResolvedType keeps its prior value.
                                    string? resolvedType = properties?.SelectToken("qUndoExclude.generated.visualization")?.ToString();
                                    if (!string.IsNullOrEmpty(resolvedType))
                                    {
                                        chart.ResolvedType = resolvedType;
                                    }

                                    // Fills the chart's definitions from the full property tree; a
                                    // null tree is passed on as is.
                                    ReadChartDefinitions(chart, properties);
                                }
                                catch (Exception ex)
                                {
                                    this._logger.LogDebug(ex, "GetProperties failed for chart {ChartId}", chartId);
                                }

                                sheet.Charts.Add(chart);
                            }

                            sheets.Add(sheet);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure outside the per-chart guard, such as the list request or the
                        // layout read, is logged and rethrown. It then goes through the outer
                        // catch and ends the app's extraction.
                        this._logger.LogWarning(ex, "Sheet/Chart extraction failed for {AppId}", app.Id);
                        throw;
                    }

                    var masterMeasures = new List<QlikMasterMeasure>();
                    try
                    {
                        // Maps the measure expression and label into qData so each list item holds
                        // everything the catalogue needs.
                        var measureListDef = JObject.Parse("""
                            {
                                "qInfo": {"qType": "MeasureList"},
                                "qMeasureListDef": {
                                    "qType": "measure",
                                    "qData": {"title": "/title", "tags": "/tags", "expression": "/qMeasure/qDef", "label": "/qMeasure/qLabel"}
                                }
                            }
                            """);
                        var created = await engine.SendRequestAsync("CreateSessionObject", new JArray { measureListDef }, appHandle, ct);
                        int listHandle = SafeJson.Val<int>(created.SelectToken("qReturn.qHandle")) ?? -1;
                        var listLayout = await engine.SendRequestAsync("GetLayout", null, listHandle, ct);

                        foreach (var item in listLayout.SelectToken("qLayout.qMeasureList.qItems") as JArray ?? new JArray())
                        {
                            string? measureId = SafeJson.Obj(item["qInfo"])?["qId"]?.ToString();
                            // Measures without an id are skipped.
                            if (string.IsNullOrEmpty(measureId))
                            {
                                continue;
                            }

                            var meta = SafeJson.Obj(item["qMeta"]);
                            var data = SafeJson.Obj(item["qData"]);
                            // Tags come from qMeta when it holds an array, then from qData, and
                            // otherwise an empty list, so Tags is never null.
                            masterMeasures.Add(new QlikMasterMeasure
                            {
                                AppId = app.Id,
                                MeasureId = measureId,
                                Title = meta?["title"]?.ToString() ?? data?["title"]?.ToString(),
                                Description = meta?["description"]?.ToString(),
                                Expression = data?["expression"]?.ToString(),
                                Label = data?["label"]?.ToString(),
                                Tags = (meta?["tags"] as JArray ?? data?["tags"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>(),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // As with sheets, a measure-list failure is logged here and then rethrown.
                        this._logger.LogWarning(ex, "Master measures failed for {AppId}", app.Id);
                        throw;
                    }

                    var masterDimensions = new List<QlikMasterDimension>();
                    try
                    {
                        // Grouping, field definitions and field labels are mapped into qData per
                        // dimension.
                        var dimensionListDef = JObject.Parse("""
                            {
                                "qInfo": {"qType": "DimensionList"},
                                "qDimensionListDef": {
                                    "qType": "dimension",
                                    "qData": {"title": "/title", "tags": "/tags", "grouping": "/qDim/qGrouping", "fields": "/qDim/qFieldDefs", "labels": "/qDim/qFieldLabels"}
                                }
                            }
                            """);
                        var created = await engine.SendRequestAsync("CreateSessionObject", new JArray { dimensionListDef }, appHandle, ct);
                        int listHandle = SafeJson.Val<int>(created.SelectToken("qReturn.qHandle")) ?? -1;
                        var listLayout = await engine.SendRequestAsync("GetLayout", null, listHandle, ct);

                        foreach (var item in listLayout.SelectToken("qLayout.qDimensionList.qItems") as JArray ?? new JArray())
                        {
                            string? dimensionId = SafeJson.Obj(item["qInfo"])?["qId"]?.ToString();
                            if (string.IsNullOrEmpty(dimensionId))
                            {
                                continue;
                            }

                            var meta = SafeJson.Obj(item["qMeta"]);
                            var data = SafeJson.Obj(item["qData"]);
                            // FieldDefs and FieldLabels are separate arrays taken as-is, and each
                            // becomes an empty list when it is missing.
                            masterDimensions.Add(new QlikMasterDimension
                            {
                                AppId = app.Id,
                                DimensionId = dimensionId,
                                Title = meta?["title"]?.ToString() ?? data?["title"]?.ToString(),
                                Description = meta?["description"]?.ToString(),
                                FieldDefs = (data?["fields"] as JArray)?.Select(f => f.ToString()).ToList() ?? new List<string>(),
                                FieldLabels = (data?["labels"] as JArray)?.Select(f => f.ToString()).ToList() ?? new List<string>(),
                                Grouping = data?["grouping"]?.ToString(),
                                Tags = (meta?["tags"] as JArray ?? data?["tags"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>(),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged and rethrown like the other list failures.
                        this._logger.LogWarning(ex, "Master dimensions failed for {AppId}", app.Id);
                        throw;
                    }

                    var variables = new List<QlikVariable>();
                    if (this._settings.EmitVariables)
                    {
                        try
                        {
                            // Reserved variables are requested (qShowReserved) but dropped in the
                            // loop below; config variables are excluded by the definition itself.
                            var variableListDef = JObject.Parse("""
                                {
                                    "qInfo": {"qType": "VariableList"},
                                    "qVariableListDef": {"qType": "variable", "qShowReserved": true, "qShowConfig": false, "qData": {"tags": "/tags"}}
                                }
                                """);
                            var created = await engine.SendRequestAsync("CreateSessionObject", new JArray { variableListDef }, appHandle, ct);
                            int listHandle = SafeJson.Val<int>(created.SelectToken("qReturn.qHandle")) ?? -1;
                            var listLayout = await engine.SendRequestAsync("GetLayout", null, listHandle, ct);

                            foreach (var item in listLayout.SelectToken("qLayout.qVariableList.qItems") as JArray ?? new JArray())
                            {
                                // Only an explicit true skips the variable; a missing or
                                // unreadable flag keeps it.
                                if (SafeJson.Val<bool>(item["qIsReserved"]) == true)
                                {
                                    continue;
                                }

                                string? variableName = item["qName"]?.ToString();
                                // Variables are identified by name, so nameless entries are
                                // dropped.
                                if (string.IsNullOrEmpty(variableName))
                                {
                                    continue;
                                }

                                // Variable fields are read from the item's top level, except tags,
                                // which come from the mapped qData.
                                variables.Add(new QlikVariable
                                {
                                    AppId = app.Id,
                                    VariableName = variableName,
                                    Definition = item["qDefinition"]?.ToString(),
                                    Description = item["qDescription"]?.ToString(),
                                    IsScriptCreated = SafeJson.Val<bool>(item["qIsScriptCreated"]) ?? false,
                                    Tags = (SafeJson.Obj(item["qData"])?["tags"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>(),
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only reached when variables are emitted; logged and rethrown.
                            this._logger.LogWarning(ex, "Variables failed for {AppId}", app.Id);
                            throw;
                        }
                    }

                    var bookmarks = new List<QlikBookmark>();
                    // Bookmarks are read only when enabled, and an empty list is returned
                    // otherwise.
                    if (this._settings.EmitBookmarks)
                    {
                        try
                        {
                            var bookmarkListDef = JObject.Parse("""
                                {
                                    "qInfo": {"qType": "BookmarkList"},
                                    "qBookmarkListDef": {"qType": "bookmark", "qData": {"title": "/qMetaDef/title", "description": "/qMetaDef/description", "sheetId": "/sheetId"}}
                                }
                                """);
                            var created = await engine.SendRequestAsync("CreateSessionObject", new JArray { bookmarkListDef }, appHandle, ct);
                            int listHandle = SafeJson.Val<int>(created.SelectToken("qReturn.qHandle")) ?? -1;
                            var listLayout = await engine.SendRequestAsync("GetLayout", null, listHandle, ct);

                            foreach (var item in listLayout.SelectToken("qLayout.qBookmarkList.qItems") as JArray ?? new JArray())
                            {
                                string? bookmarkId = SafeJson.Obj(item["qInfo"])?["qId"]?.ToString();
                                // Bookmarks without an id are skipped.
                                if (string.IsNullOrEmpty(bookmarkId))
                                {
                                    continue;
                                }

                                var meta = SafeJson.Obj(item["qMeta"]);
                                var data = SafeJson.Obj(item["qData"]);
                                // SheetId comes from the mapped bookmark property and may be null;
                                // the published and approved flags default to false.
                                bookmarks.Add(new QlikBookmark
                                {
                                    AppId = app.Id,
                                    BookmarkId = bookmarkId,
                                    Title = meta?["title"]?.ToString() ?? data?["title"]?.ToString(),
                                    Description = meta?["description"]?.ToString(),
                                    SheetId = data?["sheetId"]?.ToString(),
                                    Published = SafeJson.Val<bool>(meta?["published"]) ?? false,
                                    Approved = SafeJson.Val<bool>(meta?["approved"]) ?? false,
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged and rethrown like the other lists.
                            this._logger.LogWarning(ex, "Bookmarks failed for {AppId}", app.Id);
                            throw;
                        }
                    }

                    // Every collection in the result is non-null; only Lineage and RawScript can
                    // be null here.
                    return new AppMetadata
                    {
                        App = app,
                        Sheets = sheets,
                        Tables = tables,
                        MasterMeasures = masterMeasures,
                        MasterDimensions = masterDimensions,
                        Variables = variables,
                        Bookmarks = bookmarks,
                        Lineage = lineage,
                        ScriptSections = scriptSections,
                        ScriptTableSources = tableSources,
                        ScriptStoreTargets = storeTargets,
                        ScriptResidentLoads = residentLoads,
                        Includes = includes,
                        RawScript = rawScript,
                        IncludeContents = includeContents,
                        ScriptSqlSources = sqlSources,
                        ScriptFileSources = fileSources,
                        ScriptFileReads = fileReads,
                    };
                }
                catch (Exception ex) when (!QlikEngineFailure.IsAppAccessDenied(ex) && !QlikEngineFailure.IsAppOutOfMemory(ex))
                {
                    // Access-denied and out-of-memory failures skip this log through the exception
                    // filter above. Everything else, including the forbidden exception and
                    // rethrown list failures, is logged as an error and rethrown.
                    this._logger.LogError(ex, "Engine API failed for app {AppId} ({AppName}); failing the run.", app.Id, app.Name);
                    throw;
                }
            }
            finally
            {
                // Runs on success, on a missing handle and on every exception path, whenever a
                // connection was obtained.
                if (engine != null)
                {
                    // Closing uses CancellationToken.None so a cancelled run still closes the
                    // session before disposing it.
                    await engine.CloseAsync(CancellationToken.None);
                    engine.Dispose();
                }
            }
        }
    }
}
