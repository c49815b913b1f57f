/*
 * Turns Qlik repository JSON into app and data-connection records, decides which connections are
 * withheld, and reads table and field metadata from an app's engine session. ParseApps runs each
 * row through AppFromQrs and drops rows that fail the app-id or stream filters. AppFromQrs and
 * ParseDataConnections both build tag and custom-property lists with RepositoryTags and
 * RepositoryCustomProperties. For connections, ExcludedConnectionIds produces an id set that
 * EmittedDataConnections then withholds, and UsedDataConnections keeps the connections that source
 * tables reference. ConnectAppEngine returns a connected, drained client, which ReadTablesAndKeys
 * queries with GetTablesAndKeys for a given app handle.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    /// <summary>Parse the repository's apps, applying the app-id and stream filters and skipping malformed rows.</summary>
    internal List<QlikApp> ParseApps(JArray raw, List<QlikStream> streams)
    {
        // The stream allowlist is checked by membership in the supplied streams list, so an app
        // whose stream is absent from it is dropped whenever IncludeStreams is non-empty.
        var streamIds = streams.Select(s => s.Id).ToHashSet();
        // An empty ApplicationIds setting gives an empty set, which the filter below treats as
        // "accept every app id".
        var appIdFilter = _settings.ApplicationIds.ToHashSet();
        var streamAllowlistActive = _settings.IncludeStreams.Count > 0;

        return raw
            .Select(a =>
            {
                // Each row is guarded on its own so one bad row is logged and skipped instead of
                // aborting the whole parse. For example, a row without "id" throws inside
                // AppFromQrs.
                try
                {
                    var app = AppFromQrs(a);
                    // With ApplicationIds = ["x"], an app with id "y" is rejected. With the stream
                    // allowlist active, an app with no stream id is rejected even if every other
                    // filter passes.
                    if (app is null
                        || (appIdFilter.Count > 0 && !appIdFilter.Contains(app.Id))
                        || (streamAllowlistActive && (app.StreamId is null || !streamIds.Contains(app.StreamId))))
                        return null;
                    return app;
                }
                catch (Exception ex)
                {
                    // Returning null here lets the Where and Cast below strip failed rows together
                    // with filtered ones.
                    _logger.LogWarning(ex, "Skipping malformed Qlik app");
                    return null;
                }
            })
            .Where(x => x != null)
            .Cast<QlikApp>()
            .ToList();
    }

    /// <summary>
    /// A missing "id" makes the ToString call throw, which ParseApps catches. Every other missing
    /// field falls back: Name becomes "", dates become DateTime.MinValue, FileSize becomes 0 and
    /// Published becomes false. HasSectionAccess stays null when absent, and stream and owner
    /// fields stay null when SafeJson.Obj yields null.
    /// </summary>
    internal static QlikApp AppFromQrs(JToken a)
    {
        var stream = SafeJson.Obj(a["stream"]);
        var owner = SafeJson.Obj(a["owner"]);
        return new QlikApp
        {
            Id = a["id"]!.ToString(),
            Name = a["name"]?.ToString() ?? "",
            Description = a["description"]?.ToString(),
            FileName = a["fileName"]?.ToString(),
            StreamId = stream?["id"]?.ToString(),
            StreamName = stream?["name"]?.ToString(),
            OwnerId = owner?["id"]?.ToString(),
            OwnerName = owner?["name"]?.ToString(),
            Published = SafeJson.Val<bool>(a["published"]) ?? false,
            PublishTime = SafeJson.Val<DateTime>(a["publishTime"]) ?? DateTime.MinValue,
            FileSize = SafeJson.Val<long>(a["fileSize"]) ?? 0,
            LastReloadTime = SafeJson.Val<DateTime>(a["lastReloadTime"]) ?? DateTime.MinValue,
            CreatedDate = SafeJson.Val<DateTime>(a["createdDate"]) ?? DateTime.MinValue,
            ModifiedDate = SafeJson.Val<DateTime>(a["modifiedDate"]) ?? DateTime.MinValue,
            SavedInProductVersion = a["savedInProductVersion"]?.ToString(),
            HasSectionAccess = SafeJson.Val<bool>(a["hasSectionAccess"]),
            Thumbnail = a["thumbnail"]?.ToString(),
            Tags = RepositoryTags(a["tags"]),
            CustomProperties = RepositoryCustomProperties(a["customProperties"])
        };
    }

    /// <summary>The ids of the data connections whose names match the exclusion
    /// (<see cref="QlikConnectionExclusion.Matches"/>); empty when the exclusion is empty.</summary>
    internal static HashSet<string> ExcludedConnectionIds(IReadOnlyCollection<QlikDataConnection> connections, QlikConnectionExclusion exclusion) => !exclusion.IsEmpty
        ? connections.Where(c => exclusion.Matches(c.Name)).Select(c => c.Id).OfType<string>().ToHashSet(StringComparer.Ordinal)
        : [];

    /// <summary>The connections left after withholding the excluded ids; a connection without an id is kept.</summary>
    internal static List<QlikDataConnection> EmittedDataConnections(IReadOnlyCollection<QlikDataConnection> connections, IReadOnlySet<string> excludedIds)
        => connections.Where(c => c.Id == null || !excludedIds.Contains(c.Id)).ToList();

    /// <summary>Names of the connections excluded as personal connections (when <c>excludePersonalDataConnections</c>
    /// is on), as lacking every include tag, or as carrying an exclude tag.</summary>
    internal static List<string> ExcludedByName(IEnumerable<QlikDataConnection> connections, QlikSenseOnPremSettings settings)
    {
        // TagSet trims each configured tag, drops blank ones and compares case-insensitively, so "
        // Prod " and "prod" are the same tag.
        var include = TagSet(settings.IncludeConnectionTags);
        var exclude = TagSet(settings.ExcludeConnectionTags);
        // Any one of the three conditions excludes a connection. For example, with include tags
        // {"Prod"}, a connection tagged only ["dev"] is excluded, and an empty include set
        // disables that condition. Connection tags themselves are matched untrimmed.
        return connections.Where(c =>
            (settings.ExcludePersonalDataConnections && c.IsPersonal)
            || (include.Count > 0 && !c.Tags.Any(include.Contains))
            || c.Tags.Any(exclude.Contains)).Select(c => c.Name).ToList();
        static HashSet<string> TagSet(IEnumerable<string> tags)
            => tags.Select(t => t.Trim()).Where(t => t.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Input that is not an array yields an empty list. Duplicate names collapse
    /// case-insensitively, keeping the first spelling, and the result is sorted ignoring case, so
    /// ["b","A","a"] becomes ["A","b"].
    /// </summary>
    internal static List<string> RepositoryTags(JToken? tags)
        => (tags as JArray ?? [])
            .OfType<JObject>()
            .Select(t => t["name"]?.ToString())
            .OfType<string>()
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Each entry becomes "name=value", with the name taken from the nested definition. A
    /// definition name "Region" with value "EU" gives "Region=EU", and a null value gives
    /// "Region=". Entries without a definition name are dropped.
    /// </summary>
    internal static List<string> RepositoryCustomProperties(JToken? properties)
        => (properties as JArray ?? [])
            .OfType<JObject>()
            .Select(p => (
                Name: SafeJson.Obj(p["definition"])?["name"]?.ToString(),
                Value: p["value"]?.ToString()))
            .Where(p => !string.IsNullOrEmpty(p.Name))
            .Select(p => $"{p.Name}={p.Value}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>`condition` as the engine sends it: a bare value, or an object envelope whose
    /// `qStringExpression` (or `qValueExpression`) holds the expression text.</summary>
    internal static string? ShowConditionText(JToken? condition) => condition switch
    {
        JValue { Type: JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean } value => value.ToString(),
        JObject envelope => (envelope["qStringExpression"] ?? envelope["qValueExpression"]) switch
        {
            JObject expression => expression["qExpr"]?.ToString(),
            JValue value => value.ToString(),
            _ => null
        },
        _ => null
    } is { } text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    /// <summary>
    /// Matching is ordinal on ids, so a connection with a null id is never reported as used.
    /// </summary>
    internal static List<QlikDataConnection> UsedDataConnections(IEnumerable<QlikDataConnection> connections, IEnumerable<QlikSourceTable> sourceTables)
    {
        var used = sourceTables.Select(s => s.DataConnectionId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        return connections.Where(c => c.Id is not null && used.Contains(c.Id)).ToList();
    }

    /// <summary>
    /// Builds one summary line from the exclusion and lineage counters. The clause about personal
    /// connections and include tags appears only when the exclusion holds exact names.
    /// </summary>
    internal static string ExcludedConnectionsSummary(QlikConnectionExclusion exclusion, int excluded, int total, int unmatchedPatterns, QlikSourceLineageBuilder lineage) =>
        $"data connections: {excluded} of {total} excluded by excludeDataConnections ({exclusion.PatternCount} " +
        $"patterns, {unmatchedPatterns} matching no connection)" +
        (exclusion.ExactNameCount > 0 ? $" and excludePersonalDataConnections / includeConnectionTags ({exclusion.ExactNameCount} connections)" : "") +
        $" | not drawn through them: {lineage.ExcludedAppLoads} " +
        $"app loads, {lineage.ExcludedStoreTargets} STORE targets, {lineage.ExcludedHeaderLoads} QVD-header loads, " +
        $"{lineage.ExcludedWriterAppSources} writer-app sources, {lineage.ExcludedHeaderRequests} QVD header " +
        $"requests, {lineage.DroppedFileNodes} file nodes dropped because a script read them through an excluded " +
        "connection";

    /// <summary>
    /// No row is guarded here, so a connection without "id" throws out of the whole call. Missing
    /// Architecture and LogOn default to 0, and missing dates default to DateTime.MinValue.
    /// </summary>
    internal static List<QlikDataConnection> ParseDataConnections(JArray raw)
        => raw.Select(dc =>
        {
            var owner = SafeJson.Obj(dc["owner"]);
            return new QlikDataConnection
            {
                Id = dc["id"]!.ToString(),
                Name = dc["name"]?.ToString() ?? "",
                ConnectionString = dc["connectionstring"]?.ToString(),
                ConnectionType = dc["type"]?.ToString(),
                EngineObjectId = dc["engineObjectId"]?.ToString(),
                Architecture = SafeJson.Val<int>(dc["architecture"]) ?? 0,
                LogOn = SafeJson.Val<int>(dc["logOn"]) ?? 0,
                OwnerId = owner?["id"]?.ToString(),
                OwnerName = owner?["name"]?.ToString(),
                OwnerUserDirectory = owner?["userDirectory"]?.ToString(),
                OwnerUserId = owner?["userId"]?.ToString(),
                Tags = RepositoryTags(dc["tags"]),
                CustomProperties = RepositoryCustomProperties(dc["customProperties"]),
                CreatedDate = SafeJson.Val<DateTime>(dc["createdDate"]) ?? DateTime.MinValue,
                ModifiedDate = SafeJson.Val<DateTime>(dc["modifiedDate"]) ?? DateTime.MinValue
            };
        }).ToList();

    internal Func<string, CancellationToken, Task<EngineWebSocketClient>>? AppEngineConnector { get; set; }

    private async Task<EngineWebSocketClient> ConnectAppEngine(string appId, CancellationToken ct)
    {
        // A new client is created for each app id, and the caller owns and must dispose it on
        // success.
        var engine = new EngineWebSocketClient(_connectionOptions, appId);
        // If connecting or draining fails, the client is disposed before the exception is
        // rethrown, so a half-opened connection is not left behind.
        try
        {
            await engine.ConnectAsync(ct);
            // Draining after connecting consumes notifications that are already queued before the
            // caller sends its first request.
            await engine.DrainNotificationsAsync(ct);
            return engine;
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    /// <summary>Tables (with field counts) plus field-level metadata.</summary>
    private async Task<List<QlikTable>> ReadTablesAndKeys(EngineWebSocketClient engine, int appHandle, QlikApp app,
        CancellationToken ct)
    {
        var tables = new List<QlikTable>();
        try
        {
            // The positional arguments are a 9999 by 9999 size object, a second size object
            // bounded by DefaultMaxQvdHeaders, and the literals 30, true and false, in the order
            // the engine method takes them.
            var result = await engine.SendRequestAsync("GetTablesAndKeys",
                new JArray
                {
                    new JObject { ["qcx"] = 9999, ["qcy"] = 9999 },
                    new JObject { ["qcx"] = DefaultMaxQvdHeaders, ["qcy"] = DefaultMaxQvdHeaders },
                    30,
                    true,
                    false
                }, appHandle, ct);
            // A response without "qtr" yields no tables rather than an error. A null result still
            // throws, and the catch below logs and rethrows it.
            var tablesJson = result!["qtr"] ?? new JArray();
            foreach (var t in tablesJson)
            {
                var tableName = t["qName"]?.ToString();
                // Tables without a name are skipped, because every field record is keyed by the
                // table name.
                if (string.IsNullOrEmpty(tableName)) continue;
                var fields = t["qFields"] as JArray ?? [];
                // FieldCount counts every entry in qFields, including unnamed ones that the Where
                // below drops from Fields, so FieldCount can exceed Fields.Count. IsKey is true
                // for any qKeyType other than "NOT_KEY", including a missing one.
                // InformationDensity and SubsetRatio default to 1.0 rather than 0.
                tables.Add(new QlikTable
                {
                    AppId = app.Id,
                    TableName = tableName,
                    RowCount = SafeJson.Val<int>(t["qNoOfRows"]) ?? 0,
                    FieldCount = fields.Count,
                    IsSynthetic = SafeJson.Val<bool>(t["qIsSynthetic"]) ?? false,
                    Fields = fields.Select(f => new QlikField
                    {
                        AppId = app.Id,
                        TableName = tableName,
                        Name = f["qName"]?.ToString(),
                        IsKey = f["qKeyType"]?.ToString() != "NOT_KEY",
                        IsNumeric = (f["qTags"] as JArray)?.Any(t => t.ToString() == "$numeric") == true,
                        HasDuplicates = SafeJson.Val<bool>(f["qHasDuplicates"]) ?? false,
                        RowCount = SafeJson.Val<int>(f["qnRows"]) ?? 0,
                        DistinctValues = SafeJson.Val<int>(f["qnTotalDistinctValues"]) ?? 0,
                        NonNulls = SafeJson.Val<int>(f["qnNonNulls"]) ?? 0,
                        InformationDensity = SafeJson.Val<double>(f["qInformationDensity"]) ?? 1.0,
                        SubsetRatio = SafeJson.Val<double>(f["qSubsetRatio"]) ?? 1.0,
                        Tags = (f["qTags"] as JArray)?.Select(t => t.ToString()).ToList() ?? []
                    }).Where(f => !string.IsNullOrEmpty(f.Name)).ToList()
                });
            }
        }
        catch (Exception ex)
        {
            // The warning records the app id and the exception is rethrown, so the caller decides
            // how to handle it and any tables collected so far are discarded.
            _logger.LogWarning(ex, "GetTablesAndKeys failed for {AppId}", app.Id);
            throw;
        }

        return tables;
    }
}
