/*
 * Turns app and chart data gathered from Qlik Sense into script sections, lineage relations and
 * JSON entity files, and opens engine sessions to read writer load scripts and include files.
 * ReadChartDefinitions fills each chart's field names, measure expressions and library ids;
 * ResolveMasterItemReferences then appends the master items those ids point to. The relation
 * builders read the same lists, so master items only count toward relations if resolution runs
 * before them. Include refusals are tallied in the shared _includeRefusalCodes map, and
 * engine-model fallbacks are tallied in DataModelFallbacks.
 */
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QlikField = Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity.QlikField;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    internal QlikEngineRestClient? EngineRest { get; set; }

    /// <summary>
    /// Init-only with Task.Delay as the default, so a different delay function can be supplied when
    /// the processor is constructed.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> GuardDelay { get; init; } = Task.Delay;

    /// <summary>
    /// True when either the metadata-API data model or the engine memory guard is enabled.
    /// </summary>
    private bool NeedsEngineRest => _settings.DataModelFromMetadataApi || _settings.EngineMemoryGuard;

    // Every engine-data-model fallback reason and its aggregate count
    internal SortedDictionary<string, int> DataModelFallbacks { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Charts are read when they are emitted, and also when lineage is rolled up to sheets, which
    /// needs chart contents without emitting them.
    /// </summary>
    internal bool ReadsCharts => _settings.EmitCharts || _settings.RollUpChartLineageToSheet;

    // Pinned variables override the ones collected from the script
    internal ParsedScript ParseScript(string parseScript)
    {
        var live = QlikSenseOnPremScriptParser.LiveScript(parseScript, _pinned);
        var variables = QlikSenseOnPremScriptParser.CollectScriptVariables(live, _pinned);
        // Applied after collection, so a pinned value replaces a value the script assigns to the
        // same name.
        foreach (var (name, value) in _pinned)
        {
            variables[name] = value;
        }

        var expanded = QlikSenseOnPremScriptParser.ExpandVariables(live, variables);
        // Each part is parsed only when a setting needs it; otherwise it is an empty collection.
        // Store targets serve both script sections and source lineage, while resident loads and
        // file reads serve lineage alone.
        var sections = _settings.EmitScriptSections;
        return new ParsedScript(
            sections ? QlikSenseOnPremScriptParser.MapTableSources(expanded) : new Dictionary<string, QlikScriptTableSource>(StringComparer.OrdinalIgnoreCase),
            sections ? QlikSenseOnPremScriptParser.ParseSqlSources(expanded) : new List<QlikScriptSqlSource>(),
            sections ? QlikSenseOnPremScriptParser.ParseFileSources(expanded) : new List<QlikScriptFileSource>(),
            sections || _settings.EmitSourceLineage ? QlikSenseOnPremScriptParser.ParseStoreTargets(expanded) : new List<QlikScriptStoreTarget>(),
            _settings.EmitSourceLineage ? QlikSenseOnPremScriptParser.ParseResidentLoads(expanded) : new List<QlikScriptResidentLoad>(),
            _settings.EmitSourceLineage ? QlikSenseOnPremScriptParser.ParseFileReads(expanded) : new List<QlikScriptFileSource>());
    }

    /// <summary>
    /// Maps app id to (modified, last reload), with ids compared case-insensitively. Apps with no
    /// id, or where either date yields no value, are skipped. On a duplicate id the later app wins.
    /// </summary>
    internal static Dictionary<string, (DateTime, DateTime)> AppReloadTimes(JArray rawApps)
    {
        var times = new Dictionary<string, (DateTime, DateTime)>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in rawApps)
        {
            var id = app["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            if (SafeJson.Val<DateTime>(app["modifiedDate"]) is { } modified && SafeJson.Val<DateTime>(app["lastReloadTime"]) is { } reloaded)
            {
                times[id] = (modified, reloaded);
            }
        }

        return times;
    }

    internal List<string> ExcludedStreamAppIds(JArray rawApps)
    {
        // Stream names match ordinally, so case must be exact. An empty exclusion list returns at
        // once without scanning the apps.
        var excluded = _settings.ExcludeStreams.ToHashSet(StringComparer.Ordinal);
        if (excluded.Count == 0)
        {
            return new List<string>();
        }

        // Apps with no stream object or stream name never match. Matching apps without an id are
        // dropped by OfType.
        return rawApps
            .Where(app => SafeJson.Obj(app["stream"])?["name"]?.ToString() is { } stream && excluded.Contains(stream))
            .Select(app => app["id"]?.ToString())
            .OfType<string>()
            .ToList();
    }

    /// <summary>
    /// Connects, drains pending notifications and only then requests the script. An engine refusal
    /// is logged and rethrown to the caller.
    /// </summary>
    private async Task<string> OpenWriterSession(string appId, CancellationToken ct)
    {
        var engine = new EngineWebSocketClient(_connectionOptions, appId);
        try
        {
            await engine.ConnectAsync(ct);
            await engine.DrainNotificationsAsync(ct);
            _logger.LogDebug("Reading the load script of writer app {AppId} (qNoData)", appId);
            return await QlikProducerScriptPass.FetchScriptAsync(engine.SendRequestAsync, appId, ct);
        }
        catch (QlikEngineRequestException ex)
        {
            _logger.LogWarning("Engine refused {Method} for writer app {AppId} (error code {Code}); its QVDs stay unsegmented", ex.Method, appId, ex.Code);
            throw;
        }
        finally
        {
            try
            {
                // CancellationToken.None lets the close proceed even when ct is already cancelled.
                await engine.CloseAsync(CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
            {
            }

            // Close errors of these three kinds are swallowed, so Dispose still runs and an
            // exception from the try block is not replaced.
            engine.Dispose();
        }
    }

    // An include the engine read is kept by its path, so the text pass can reuse it.
    private async Task<string?> ReadIncludeFileAsync(EngineWebSocketClient engine, int appHandle, string appId, string path,
        Dictionary<string, string> contents, CancellationToken ct)
    {
        var text = await FetchIncludeFile(engine, appHandle, appId, path, ct);
        // Only an engine refusal yields null; an empty include is still stored under its path.
        if (text != null)
        {
            contents[path] = text;
        }

        return text;
    }

    private async Task<string?> FetchIncludeFile(EngineWebSocketClient engine, int appHandle, string appId, string path, CancellationToken ct)
    {
        try
        {
            var reply = await engine.SendRequestAsync("GetIncludeFileContent", new JObject { ["qPath"] = path }, appHandle, ct);
            // A reply without qContent becomes an empty string rather than null, which keeps
            // "empty" distinct from "refused".
            return reply["qContent"]?.ToString() ?? "";
        }
        catch (QlikEngineRequestException ex)
        {
            // Refusals are counted per error code, with -1 for none. For example, two refusals
            // with code 5 and one without give {5: 2, -1: 1}.
            var code = ex.Code ?? -1;
            _includeRefusalCodes[code] = _includeRefusalCodes.GetValueOrDefault(code) + 1;
            _logger.LogDebug("Engine refused {Method} for an include of app {AppId} (error code {Code})", ex.Method, appId, ex.Code);
            return null;
        }
    }

    /// <summary>
    /// Both qHyperCubeDef and qListObjectDef are handled when present. Every list on the chart is
    /// appended to, not replaced, so reading the same chart twice duplicates its entries.
    /// </summary>
    internal static void ReadChartDefinitions(QlikChart chart, JObject? qp)
    {
        var hyperCube = SafeJson.Obj(qp?["qHyperCubeDef"]);
        if (hyperCube is not null)
        {
            var dimensions = new JArray();
            foreach (var dimension in hyperCube["qDimensions"] ?? new JArray())
            {
                var def = SafeJson.Obj(dimension["qDef"]);
                var fieldDefs = (def?["qFieldDefs"] as JArray)?.Select(f => f.ToString()).ToList() ?? new List<string>();
                var entry = new JObject
                {
                    ["label"] = def?["qLabel"]?.ToString(),
                    ["field_defs"] = new JArray(fieldDefs),
                };
                var libraryId = LibraryId(dimension);
                if (libraryId is not null)
                {
                    entry["library_id"] = libraryId;
                    chart.DimensionLibraryIds.Add(libraryId);
                }

                dimensions.Add(entry);
                chart.DimensionFieldNames.AddRange(fieldDefs);
            }

            // Compact JSON array of {label, field_defs, library_id when present}.
            chart.Dimensions = dimensions.ToString(Formatting.None);

            var measures = new JArray();
            foreach (var measure in hyperCube["qMeasures"] ?? new JArray())
            {
                var def = SafeJson.Obj(measure["qDef"]);
                var expression = def?["qDef"]?.ToString() ?? "";
                var entry = new JObject
                {
                    ["label"] = def?["qLabel"]?.ToString(),
                    ["expression"] = expression,
                };
                var libraryId = LibraryId(measure);
                if (libraryId is not null)
                {
                    entry["library_id"] = libraryId;
                    chart.MeasureLibraryIds.Add(libraryId);
                }

                measures.Add(entry);
                // An empty expression stays in the Measures JSON but is kept out of
                // MeasureExpressions.
                if (!string.IsNullOrEmpty(expression))
                {
                    chart.MeasureExpressions.Add(expression);
                }
            }

            chart.Measures = measures.ToString(Formatting.None);
        }

        // A list object adds only field names and a library id; it writes nothing to Dimensions or
        // Measures.
        var listObject = SafeJson.Obj(qp?["qListObjectDef"]);
        if (listObject is not null)
        {
            var fieldDefs = (SafeJson.Obj(listObject["qDef"])?["qFieldDefs"] as JArray)?.Select(f => f.ToString()).ToList() ?? new List<string>();
            chart.DimensionFieldNames.AddRange(fieldDefs);
            var libraryId = LibraryId(listObject);
            if (libraryId is not null)
            {
                chart.DimensionLibraryIds.Add(libraryId);
            }
        }
    }

    private static string? LibraryId(JToken item)
    {
        // Returns null for a token that is not an object, a missing id, or a whitespace-only id;
        // otherwise the id is trimmed, so " m1 " becomes "m1".
        var id = (item as JObject)?["qLibraryId"]?.ToString();
        return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
    }

    // Returns the number of resolved and unresolved master item references
    internal static (int, int) ResolveMasterItemReferences(AppMetadata metadata)
    {
        // Items with an empty id are dropped; on duplicate ids the first item wins.
        var measures = metadata.MasterMeasures
            .Where(m => !string.IsNullOrEmpty(m.MeasureId))
            .GroupBy(m => m.MeasureId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var dimensions = metadata.MasterDimensions
            .Where(d => !string.IsNullOrEmpty(d.DimensionId))
            .GroupBy(d => d.DimensionId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var resolved = 0;
        var unresolved = 0;
        // Each library reference is counted every time it occurs. For example, a chart with two
        // dimension ids, one known, plus one unknown measure id gives (1, 2).
        foreach (var chart in metadata.Sheets.SelectMany(s => s.Charts))
        {
            foreach (var libraryId in chart.DimensionLibraryIds)
            {
                if (dimensions.TryGetValue(libraryId, out var dimension))
                {
                    chart.DimensionFieldNames.AddRange(dimension.FieldDefs);
                    resolved++;
                }
                else
                {
                    unresolved++;
                }
            }

            foreach (var libraryId in chart.MeasureLibraryIds)
            {
                if (measures.TryGetValue(libraryId, out var measure))
                {
                    // A known measure with an empty expression still counts as resolved but adds
                    // nothing.
                    if (!string.IsNullOrEmpty(measure.Expression))
                    {
                        chart.MeasureExpressions.Add(measure.Expression);
                    }

                    resolved++;
                }
                else
                {
                    unresolved++;
                }
            }
        }

        return (resolved, unresolved);
    }

    internal static List<(string, string, string)> ComputeChartUsageRelations(List<QlikChart> charts, List<QlikField> fields, IReadOnlyCollection<QlikTable> tables, bool chartsEmitted)
    {
        // When charts are emitted, fields link to charts; otherwise they link to sheets, and
        // table-to-sheet relations are added.
        return chartsEmitted ? ComputeFieldChartRelations(charts, fields) : ComputeFieldSheetRelations(charts, fields, tables);
    }

    internal static List<(string, string, string)> ComputeFieldChartRelations(List<QlikChart> charts, List<QlikField> fields)
    {
        return ComputeFieldUsageRelations(charts, fields, c => c.UniqueId, "core_qlik_sense_enterprise_field_used_in_chart");
    }

    // Field-to-sheet relations, plus one relation per table of a used field and sheet
    internal static List<(string, string, string)> ComputeFieldSheetRelations(List<QlikChart> charts, List<QlikField> fields, IReadOnlyCollection<QlikTable> tables)
    {
        var relations = ComputeFieldUsageRelations(charts, fields, c => c.SheetUniqueId, "core_qlik_sense_enterprise_field_used_in_sheet");
        // Only tables in the given collection qualify. A field id seen twice keeps its first table
        // because of TryAdd.
        var tableIds = tables.Select(t => t.UniqueId).ToHashSet(StringComparer.Ordinal);
        var fieldTables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            fieldTables.TryAdd(field.UniqueId, field.TableUniqueId);
        }

        var seen = new HashSet<(string, string)>();
        var tableRelations = new List<(string, string, string)>();
        foreach (var (fieldId, sheetId, _) in relations)
        {
            // One relation per (table, sheet) pair, even when several fields of a table are used
            // on that sheet. These relations reuse the field-in-sheet type and are appended after
            // the field relations.
            if (fieldTables.TryGetValue(fieldId, out var tableId) && tableIds.Contains(tableId) && seen.Add((tableId, sheetId)))
            {
                tableRelations.Add((tableId, sheetId, "core_qlik_sense_enterprise_field_used_in_sheet"));
            }
        }

        relations.AddRange(tableRelations);
        return relations;
    }

    private static List<(string, string, string)> ComputeFieldUsageRelations(List<QlikChart> charts, List<QlikField> fields, Func<QlikChart, string> target, string relType)
    {
        var index = new FieldIndex(fields);
        var relations = new List<(string, string, string)>();
        var seen = new HashSet<(string, string)>();
        // Each (field, target) pair is emitted once across all charts, so two charts on one sheet
        // that use the same field give a single sheet relation. Charts without an AppId are
        // skipped.
        foreach (var chart in charts)
        {
            if (string.IsNullOrEmpty(chart.AppId))
            {
                continue;
            }

            var targetId = target(chart);
            foreach (var fieldId in index.Referenced(chart.AppId, chart.DimensionFieldNames, chart.MeasureExpressions))
            {
                if (seen.Add((fieldId, targetId)))
                {
                    relations.Add((fieldId, targetId, relType));
                }
            }
        }

        return relations;
    }

    /// <summary>
    /// A measure needs an app, an id and an expression, and its expression is searched for fields.
    /// A dimension needs an app and an id, and its FieldDefs are matched as field names.
    /// </summary>
    internal static List<(string, string, string)> ComputeMasterItemRelations(IReadOnlyCollection<QlikMasterMeasure> measures, IReadOnlyCollection<QlikMasterDimension> dimensions, List<QlikField> fields)
    {
        var index = new FieldIndex(fields);
        // Shared by measures and dimensions, so each (item, field) edge is emitted once in total.
        var edges = new HashSet<(string, string)>();
        var relations = new List<(string, string, string)>();
        foreach (var measure in measures)
        {
            if (!string.IsNullOrEmpty(measure.AppId) && !string.IsNullOrEmpty(measure.MeasureId) && !string.IsNullOrEmpty(measure.Expression))
            {
                AddMasterItemRelations(measure.UniqueId, index.Referenced(measure.AppId, [], [measure.Expression]), edges, relations);
            }
        }

        foreach (var dimension in dimensions)
        {
            if (!string.IsNullOrEmpty(dimension.AppId) && !string.IsNullOrEmpty(dimension.DimensionId))
            {
                AddMasterItemRelations(dimension.UniqueId, index.Referenced(dimension.AppId, dimension.FieldDefs, []), edges, relations);
            }
        }

        return relations;
    }

    // One master item -> field edge per field, each pair once.
    private static void AddMasterItemRelations(string itemId, IEnumerable<string> fieldIds,
        HashSet<(string, string)> edges, List<(string, string, string)> relations)
    {
        foreach (var fieldId in fieldIds)
        {
            if (edges.Add((itemId, fieldId)))
            {
                relations.Add((itemId, fieldId, QlikSenseOnPremRelation.HasDataSource));
            }
        }
    }

    internal static bool ContainsFieldReference(string expression, string fieldName)
    {
        return QlikExpression.Parse(expression).References(fieldName, FieldReferencePattern(fieldName));
    }

    private static Regex FieldReferencePattern(string fieldName)
    {
        // Matches the escaped name only when it has no word character on either side and is not
        // followed by optional whitespace and "(". So "Sales" matches in "Sum(Sales)", but "Sum"
        // does not, because a call follows it.
        return TenantPattern.Compile(@"(?<!\w)" + Regex.Escape(fieldName) + @"(?!\w)(?!\s*\()", RegexOptions.CultureInvariant);
    }

    private (string, string) SaveEntity(List<object[]> rows, QlikSenseOnPremEntityKey entity)
    {
        // The file is named after the entity in _outPath and overwritten if it exists.
        // ChangeExtension replaces any extension already in the name, so "a.b" becomes "a.json".
        var path = Path.ChangeExtension(Path.Combine(_outPath, entity.Name), "json");
        File.WriteAllText(path, JsonConvert.SerializeObject(rows));
        return (entity.Name, path);
    }
}
