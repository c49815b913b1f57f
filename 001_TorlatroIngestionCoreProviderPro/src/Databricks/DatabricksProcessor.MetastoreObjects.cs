/*
 * Scans the metastore-level objects of a Databricks source and reports which scans were skipped.
 * It builds the metastore root row and lists metric view columns, external locations, storage
 * credentials and registered ML models as rows. Each row key is a type prefix plus parts joined by
 * "|#|", with a parent key that points at the metastore or a schema. Metric views are read through
 * REST first, and their lineage edges go through AddDependency. They fall back to DESCRIBE
 * EXTENDED. The three listing scans throw on 403, on an unavailable feature or on any other
 * non-200, so a failed listing is never returned as an empty one.
 */
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Xml.XPath;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// Splits _skipped by an exact, case-sensitive match on the reason "switched off". When
    /// anything else was skipped it logs a warning, and the switched-off list reads "nothing" if it
    /// is empty. When only switched-off scans exist it logs at information level. An empty _skipped
    /// logs nothing.
    /// </summary>
    private void LogSkippedSummary()
    {
        var failed = _skipped.Where(s => s.Why != "switched off").ToList();
        var off = _skipped.Where(s => s.Why == "switched off").ToList();
        if (failed.Count > 0)
            _logger.LogWarning(
                "Scan finished WITHOUT: {Unavailable}. Everything else was scanned. Switched off in the data source settings: {Off}.",
                Statics(failed), off.Count > 0 ? Statics(off) : "nothing");
        else if (off.Count > 0)
            _logger.LogInformation("Scan finished. Switched off in the data source settings: {Off}.", Statics(off));
    }

    // "message type (reason)" per skipped scan; the switched-off ones are listed by name only.
    private static string Statics(List<(string MessageType, string Why)> skipped) =>
        string.Join(", ", skipped.Select(s => s.Why == "switched off" ? s.MessageType : $"{s.MessageType} ({s.Why})"));

    /// <summary>
    /// The values are positional and follow the column names in the trailing comments. ParentKey is
    /// null because the metastore is the root. Its "mst:" key is the ParentKey that
    /// ScanExternalLocations and ScanStorageCredentials give their rows.
    /// </summary>
    private object[] BuildMetastoreRow() => new object[]
    {
        $"mst:{_metastoreId}", // UniqueId
        null, // ParentKey
        MetastoreName(_settings.MetastoreDisplayName, _metastoreName, _hostname), // Name
        _metastoreId, // Guid
        _workspaceId, // WorkspaceId
        _hostname // Url
    };

    /// <summary>What the metastore shows as: the configured display name, else the metastore's own name, else the host without its scheme.</summary>
    internal static string MetastoreName(string displayName, string summaryName, string hostname) =>
        TruncateName(!string.IsNullOrWhiteSpace(displayName) ? displayName.Trim()
            : !string.IsNullOrWhiteSpace(summaryName) ? summaryName.Trim()
            : HostWithoutScheme(hostname));

    internal static string HostWithoutScheme(string hostname)
    {
        var url = hostname.Trim().TrimEnd('/');
        var i = url.IndexOf("://", StringComparison.Ordinal);
        return i < 0 ? url : url.Substring(i + 3);
    }

    /// <summary>Column-row key prefixes that can own a dependency of an object, most specific first.</summary>
    internal static IReadOnlyList<string> CandidateColumnPrefixes(string parentKey) =>
        parentKey.StartsWith("mtv:", StringComparison.Ordinal) ? new[] { "mtvc:", "vc:" }
        : parentKey.StartsWith("mv:", StringComparison.Ordinal) ? new[] { "mvc:", "vc:" }
        : parentKey.StartsWith("v:", StringComparison.Ordinal) ? new[] { "vc:" }
        : new[] { "tc:" }; // table

    /// <summary>
    /// Metric view dimensions / measures. Each metric view is read through the REST tables endpoint first
    /// (columns, per-column metadata and the definition YAML, which powers base-table and column lineage);
    /// when that yields no columns, DESCRIBE EXTENDED is the fallback, where dimension vs measure comes from
    /// the trailing "measure" qualifier of the data type.
    /// </summary>
    private async Task<List<DatabricksMetricViewColumn>> ScanMetricViewColumns()
    {
        // Rows from both the REST path and the DESCRIBE path collect here, and every failure path
        // returns whatever has been gathered so far.
        var rows = new List<DatabricksMetricViewColumn>();

        // With no resolved catalogs there is nothing to put in the IN list, so no query is sent
        // and the result is empty.
        var qualified = QuotedCsv(_resolvedCatalogs);
        if (string.IsNullOrEmpty(qualified)) return rows;
        // A failed discovery query leaves the metric view columns empty for this run.
        List<Dictionary<string, object>> views;
        try
        {
            // Discovery is limited to the resolved catalogs and the configured schema predicate,
            // and only METRIC_VIEW objects are returned.
            views = await ExecuteSqlAsync(
                $"""
                SELECT table_catalog, table_schema, table_name
                FROM system.information_schema.tables
                WHERE table_catalog IN ({qualified})
                  AND table_type = 'METRIC_VIEW'
                  AND {BuildQualifiedSchemasPredicateSql("table_catalog", "table_schema")}
                """);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Metric view discovery failed: {Msg}", ex.Message);
            return rows;
        }
        // browseOnly counts views whose REST read returned columns but no definition and was
        // flagged browse_only. failed counts views where both REST and DESCRIBE failed. Both
        // counters only feed the warnings at the end.
        int browseOnly = 0;
        int failed = 0;
        foreach (var v in views)
        {
            var cat = v["table_catalog"]?.ToString() ?? "";
            var sch = v["table_schema"]?.ToString() ?? "";
            var name = v["table_name"]?.ToString() ?? "";
            // All three name parts are needed for the keys and the REST path, so incomplete rows
            // are dropped silently.
            if (cat.Length == 0 || sch.Length == 0 || name.Length == 0) continue;
            // The backtick-quoted name is used only by the DESCRIBE fallback and its log message.
            var fqn = $"`{EscapeSqlIdentifier(cat)}`.`{EscapeSqlIdentifier(sch)}`.`{EscapeSqlIdentifier(name)}`";
            // The "mtv:" prefix is the one CandidateColumnPrefixes maps to the "mtvc:" and "vc:"
            // column prefixes.
            var mvKey = $"mtv:{_metastoreId}|#|{cat}|#|{sch}|#|{name}";
            // One GET yields the columns, their metric view metadata and the definition YAML.
            var (restStatus, tbl) = await RestGet($"/api/2.1/unity-catalog/tables/{cat}.{sch}.{name}", new Dictionary<string, string> { ["include_browse"] = "true" });
            // This branch needs status 200 and a "columns" array. An empty array still takes it,
            // which yields no rows and skips DESCRIBE. Any other status, or a missing array, falls
            // through to the fallback below.
            if (restStatus == 200 && (tbl?["columns"] as JArray) is { } restCols)
            {
                var def = tbl["view_definition"]?.ToString();
                // The definition is stored even when it is null or empty, so every view read
                // through REST has an entry under its key.
                _metricViewDefinitions[mvKey] = def;
                if (string.IsNullOrEmpty(def) && SafeJson.Val<bool>(tbl["browse_only"]) == true) browseOnly++;
                // «metric_view.from.name» from the table properties; fall back to the YAML's source line.
                var fromName = SafeJson.Obj(tbl["properties"])?["metric_view.from.name"]?.ToString();
                if (string.IsNullOrEmpty(fromName) && !string.IsNullOrEmpty(def))
                {
                    // Multiline match on a line that starts with "source:". It captures the first
                    // token without whitespace, so "source: main.sales.orders" gives
                    // "main.sales.orders".
                    var fromMatch = System.Text.RegularExpressions.Regex.Match(def, @"(?m)^source:\s*(\S+)");
                    if (fromMatch.Success) fromName = fromMatch.Groups[1].Value;
                }
                // ResolveBaseKey receives the view's catalog and schema along with the name. A
                // null result means no base-object edge and no source column prefixes.
                var baseKey = ResolveBaseKey(fromName, cat, sch);
                if (baseKey != null) AddDependency(baseKey, mvKey);
                // Column key prefixes of the source object; each join alias gets the prefixes of its own target.
                var srcPre = baseKey == null ? Array.Empty<string>() : CandidateColumnPrefixes(baseKey).Select(p => p + baseKey[(baseKey.IndexOf(':') + 1)..]).ToArray();
                // The lookup ignores case, and "source" stands for the base object, so qualifiers
                // such as source.amount resolve. A join alias of the same name would replace it.
                var aliasPre = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { ["source"] = srcPre };
                if (!string.IsNullOrEmpty(def))
                    foreach (System.Text.RegularExpressions.Match jm in MetricViewJoinRe.Matches(def))
                    {
                        // Join targets that do not resolve, or joins without an alias, add neither
                        // an edge nor an alias entry.
                        var alias = jm.Groups["alias"].Value;
                        var joinKey = ResolveBaseKey(jm.Groups["src"].Value, cat, sch);
                        if (alias.Length > 0 && joinKey != null)
                        {
                            AddDependency(joinKey, mvKey);
                            aliasPre[alias] = CandidateColumnPrefixes(joinKey).Select(p => p + joinKey[(joinKey.IndexOf(':') + 1)..]).ToArray();
                        }
                    }
                // Names of the metric view's own columns, for resolving measure references.
                var colKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Maps each declared column name to itself, ignoring case, and keeps the first
                // occurrence. A reference written in other casing therefore resolves to the
                // declared spelling.
                foreach (JToken ec0 in restCols) { var n0 = ec0["name"]?.ToString(); if (n0 is { Length: > 0 }) colKeyByName.TryAdd(n0, n0); }

                foreach (JToken ec in restCols)
                {
                    var aggName = ec["name"]?.ToString() ?? "";
                    if (aggName.Length == 0) continue;
                    // A column stays a dimension unless type_json metadata names another type.
                    var kind = "dimension";
                    var comment = ec["comment"]?.ToString();
                    string displayName = null, synonyms = null, formatJson = null, expression = null;
                    var typeJsonRaw = ec["type_json"]?.ToString();
                    if (!string.IsNullOrEmpty(typeJsonRaw))
                        try
                        {
                            // A parse failure is only logged, and the column is still added with
                            // the defaults set above.
                            var md = (JsonConvert.DeserializeObject<JObject>(typeJsonRaw, DateAsStringSettings)?["metadata"] as JObject);
                            if (md != null)
                            {
                                kind = md["metric_view.type"]?.ToString() ?? kind;
                                expression = md["metric_view.expr"]?.ToString();
                                // The column's top-level comment wins; the metadata comment only
                                // fills a missing one.
                                comment ??= md["comment"]?.ToString();
                                displayName = md["display_name"]?.ToString();
                                if (md["synonyms"] is JArray syn && syn.Count > 0) synonyms = string.Join(", ", syn.Select(s => s.ToString()));
                                formatJson = md["format"] is JObject fmtObj ? fmtObj.ToString(Formatting.None) : null;
                            }
                        }
                        catch (JsonException ex) { _logger.LogInformation("Metric view {MvKey} column {Col}: type_json parse failed: {Msg}", mvKey, aggName, ex.Message); }
                    // The column key is the view key with "mtvc:" as prefix and the column name
                    // appended.
                    var colKey = $"mtvc:{_metastoreId}|#|{cat}|#|{sch}|#|{name}|#|{aggName}";
                    rows.Add(new DatabricksMetricViewColumn
                    {
                        UniqueId = colKey,
                        ParentKey = mvKey,
                        Name = TruncateName(aggName),
                        Kind = kind,
                        FullDataType = ec["type_text"]?.ToString(),
                        Comment = comment,
                        DisplayName = displayName,
                        Synonyms = synonyms,
                        FormatJson = formatJson
                    });
                    var expr = expression; // the transformation expression is the structural carrier of measure references
                    if (expr != null)
                    {
                        // Each measure reference naming another column of the same view adds an
                        // edge from that column to this one. A reference to the column itself is
                        // skipped by an ordinal comparison on the declared spelling.
                        foreach (var qp in MeasureReferences(expr))
                            if (colKeyByName.TryGetValue(qp, out var target) && !string.Equals(target, aggName, StringComparison.Ordinal))
                                AddDependency($"mtvc:{_metastoreId}|#|{cat}|#|{sch}|#|{name}|#|{target}", colKey);
                        // Measure references are removed so their names are not taken as
                        // base-object columns below.
                        expr = WithoutMeasureReferences(expr);
                    }
                    if (expr != null && aliasPre.Count > 0)
                    {
                        var seenIdents = new HashSet<string>(StringComparer.Ordinal);
                        // A qualified identifier comes through either pair of groups, q/c or
                        // q2/c2. Both parts are remembered so the unqualified pass below does not
                        // count them again. Qualifiers that are not known aliases add no edge.
                        foreach (System.Text.RegularExpressions.Match m in ExprQualifiedIdentRe.Matches(expr))
                        {
                            var q = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["q2"].Value;
                            var c = m.Groups["c"].Success ? m.Groups["c"].Value : m.Groups["c2"].Value;
                            seenIdents.Add(q); seenIdents.Add(c);
                            if (aliasPre.TryGetValue(q, out var pre)) AddColumnDependencies(c, pre);
                        }
                        // Remaining bare identifiers are credited to the source object's prefixes.
                        // When no base key resolved, srcPre is empty and nothing is added.
                        foreach (var id in ExprIdentifiers(expr)) if (!seenIdents.Contains(id)) AddColumnDependencies(id, srcPre);
                    }
                    // This local function captures colKey from the current loop pass. Each prefix
                    // yields one edge into this column.
                    void AddColumnDependencies(string bareId, string[] prefixes)
                    {
                        foreach (var pre in prefixes) AddDependency(pre + bareId, colKey);
                    }
                }
                // The REST read succeeded, so the DESCRIBE fallback is skipped for this view.
                continue;
            }
            List<Dictionary<string, object>> desc;
            // On failure only this view is lost; it is counted and the loop moves on to the next
            // view.
            try { desc = await ExecuteSqlAsync($"DESCRIBE EXTENDED {fqn}"); }
            catch (Exception ex)
            {
                _logger.LogWarning("Metric view {Fqn}: REST returned {Status} and DESCRIBE EXTENDED failed: {Msg}", fqn, restStatus, ex.Message);
                failed++;
                continue;
            }
            // DESCRIBE EXTENDED lists the columns first. The first blank or "#" row ends that list
            // for good, and after it only the "Table Properties" row is used.
            bool inColumns = true;
            foreach (var r in desc)
            {
                var col = r["col_name"]?.ToString()?.Trim() ?? "";
                var dt = r["data_type"]?.ToString()?.Trim() ?? "";
                if (col.Length == 0 || col.StartsWith("#")) inColumns = false;
                else if (inColumns)
                {
                    // The measure flag is the trailing qualifier of the type text, so "bigint
                    // measure" is a measure and "bigint" is a dimension.
                    var kind = dt.EndsWith(" measure") ? "measure" : "dimension";
                    var metaRaw = r["metadata"]?.ToString() ?? "";
                    string md = null, synonyms = null, fmtRaw = null;
                    // This path records no definition in _metricViewDefinitions and reads no
                    // expressions, so it produces no column-level lineage.
                    if (!string.IsNullOrEmpty(metaRaw))
                        try
                        {
                            var parsed = JsonConvert.DeserializeObject<JObject>(metaRaw, DateAsStringSettings);
                            md = parsed["display_name"]?.ToString();
                            if (parsed["synonyms"] is JArray syn && syn.Count > 0) synonyms = string.Join(", ", syn.Select(s => s.ToString()));
                            fmtRaw = parsed["format"]?.ToString(Formatting.None);
                        }
                        catch (JsonException ex) { _logger.LogInformation("Metric view {MvKey} column {Col}: metadata JSON parse failed: {Msg}", mvKey, col, ex.Message); }
                    var colKey = $"mtvc:{_metastoreId}|#|{cat}|#|{sch}|#|{name}|#|{col}";
                    rows.Add(new DatabricksMetricViewColumn
                    {
                        UniqueId = colKey,
                        ParentKey = mvKey,
                        Name = TruncateName(col),
                        Kind = kind,
                        FullDataType = dt,
                        Comment = r["comment"]?.ToString(),
                        DisplayName = md,
                        Synonyms = synonyms,
                        FormatJson = fmtRaw
                    });
                }
                else if (col == "Table Properties")
                {
                    // Captures the value up to the next comma or "]". For example,
                    // "[metric_view.from.name=main.sales.orders, x=y]" gives "main.sales.orders".
                    var tpm = System.Text.RegularExpressions.Regex.Match(dt, @"metric_view\.from\.name=([^,\]]+)");
                    if (tpm.Success)
                    {
                        var baseKey = ResolveBaseKey(tpm.Groups[1].Value, cat, sch);
                        if (baseKey != null) AddDependency(baseKey, mvKey);
                    }
                }
            }
        }
        // These warnings are logged once per run with counts, not per view.
        if (failed > 0) _logger.LogWarning("{Failed} metric view(s) could not be described via REST or DESCRIBE — their columns and base-table lineage are missing. Grant USE CATALOG, USE SCHEMA and SELECT on the metric views to the scan principal.", failed);
        if (browseOnly > 0) _logger.LogWarning("{BrowseOnly} metric view(s) were readable only at BROWSE level — columns were scanned but the YAML definition and base-table lineage need SELECT.", browseOnly);
        return rows;
    }

    /// <summary>One row per external location; credential/storage references are ATTRIBUTES.</summary>
    private async Task<List<DatabricksExternalLocation>> ScanExternalLocations()
    {
        // 403 means access denied, not an empty list. Any other non-200 fails the run too, so that an
        // outage never reads as zero locations and turns into a mass delete at commit.
        var (status, json) = await RestGet("/api/2.1/unity-catalog/external-locations");
        // Access denied gets its own exception type, distinct from the feature-missing and generic
        // HTTP failures below.
        if (status == 403) throw new DatabricksAccessDeniedException("Listing external locations returned 403 (access denied).");
        // The feature is not available in this workspace.
        if (IsFeatureNotAvailable(status, json)) throw new DatabricksFeatureNotAvailableException($"Listing external locations returned {status} {json?["error_code"]}: not available in this workspace.");
        if (status != 200) throw new System.Net.Http.HttpRequestException($"Listing external locations returned {status}; failing the run instead of diffing them away as deletions.");
        // One GET, with no page token. Entries with blank names are dropped, and a 200 without the
        // array gives an empty list. The key uses the raw name, while Name is truncated.
        return (json?["external_locations"] as JArray ?? new JArray()).Where(e => !string.IsNullOrWhiteSpace(e["name"]?.ToString())).Select(e => new DatabricksExternalLocation
        {
            UniqueId = $"el:{_metastoreId}|#|{e["name"]}", ParentKey = $"mst:{_metastoreId}",
            Name = TruncateName(e["name"]?.ToString()), Url = e["url"]?.ToString(),
            CredentialName = e["credential_name"]?.ToString(), ReadOnly = e["read_only"]?.ToString(),
            Owner = e["owner"]?.ToString(), Comment = e["comment"]?.ToString(),
            CreatedAt = e["created_at"]?.ToString(), UpdatedAt = e["updated_at"]?.ToString(), WebUrl = UrlExternalLocation(e["name"]?.ToString() ?? "")
        }).ToList();
    }

    /// <summary>
    /// Lists storage credentials as "sc:" rows parented under the metastore, with the same error
    /// handling as ScanExternalLocations.
    /// </summary>
    private async Task<List<DatabricksStorageCredential>> ScanStorageCredentials()
    {
        // Same contract as ScanExternalLocations — a non-200 never reads as an empty credential list.
        var (status, json) = await RestGet("/api/2.1/unity-catalog/storage-credentials");
        if (status == 403) throw new DatabricksAccessDeniedException("Listing storage credentials returned 403 (access denied).");
        if (IsFeatureNotAvailable(status, json)) throw new DatabricksFeatureNotAvailableException($"Listing storage credentials returned {status} {json?["error_code"]}: not available in this workspace.");
        if (status != 200) throw new System.Net.Http.HttpRequestException($"Listing storage credentials returned {status}; failing the run instead of diffing them away as deletions.");
        // Blank-named entries are dropped, and a 200 without the array yields an empty list.
        return (json?["storage_credentials"] as JArray ?? new JArray()).Where(e => !string.IsNullOrWhiteSpace(e["name"]?.ToString())).Select(e => new DatabricksStorageCredential
        {
            UniqueId = $"sc:{_metastoreId}|#|{e["name"]}", ParentKey = $"mst:{_metastoreId}",
            Name = TruncateName(e["name"]?.ToString()), Comment = e["comment"]?.ToString(),
            Owner = e["owner"]?.ToString(), CreatedAt = e["created_at"]?.ToString(),
            UpdatedAt = e["updated_at"]?.ToString(), WebUrl = UrlStorageCredential(e["name"]?.ToString() ?? "")
        }).ToList();
    }

    /// <summary>
    /// Registered ML models — paged over the whole metastore (the endpoint honours no catalog filter),
    /// kept to schemas inside the resolved catalog scope and parented under their schema.
    /// </summary>
    private async Task<List<DatabricksMlModel>> ScanMlModels()
    {
        // The scope set is built from SQL first because the models endpoint returns models from
        // every catalog.
        var qualified = QuotedCsv(_resolvedCatalogs);
        var schemaPredicate = BuildQualifiedSchemasPredicateSql("catalog_name", "schema_name");
        // The schema list; failure propagates.
        var schemasRows = await ExecuteSqlAsync($"""
            SELECT catalog_name, schema_name FROM system.information_schema.schemata
            WHERE catalog_name IN ({qualified})
              AND schema_name != 'information_schema'
              AND catalog_name NOT IN ('system', 'samples')
              AND {schemaPredicate}
            """, "ml model schema discovery");
        // Membership is an exact, case-sensitive match on the (catalog, schema) pair.
        var inScope = new HashSet<(string Catalog, string Schema)>();
        foreach (var r in schemasRows)
        {
            var c = r["catalog_name"]?.ToString(); var s = r["schema_name"]?.ToString();
            if (!string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(s)) inScope.Add((c, s));
        }
        var all = new List<DatabricksMlModel>();
        string pageToken = null;
        // Pages of up to 100 models each. Every request after the first sends the previous page's
        // token.
        do
        {
            var q = new Dictionary<string, string> { ["max_results"] = "100" };
            if (pageToken != null) q["page_token"] = pageToken;
            var (status, json) = await RestGet("/api/2.1/unity-catalog/models", q);
            if (status == 403) throw new DatabricksAccessDeniedException("Listing registered models returned 403 (access denied).");
            if (IsFeatureNotAvailable(status, json))
                throw new DatabricksFeatureNotAvailableException($"Listing registered models returned {status} {json?["error_code"]}: not available in this workspace.");
            // A failure on any page throws and discards the pages already read, so a partial list
            // is never returned.
            if (status != 200) throw new System.Net.Http.HttpRequestException($"Listing registered models returned {status}; failing the run instead of diffing every schema's models away as deletions.");
            foreach (var m in json?["registered_models"] as JArray ?? new JArray())
            {
                var name = m["name"]?.ToString() ?? "";
                var cat = m["catalog_name"]?.ToString() ?? "";
                var sch = m["schema_name"]?.ToString() ?? "";
                // Models that are incomplete or outside the in-scope schemas are skipped, and
                // their parent is the "s:" schema key.
                if (name.Length == 0 || cat.Length == 0 || sch.Length == 0 || !inScope.Contains((cat, sch))) continue;
                all.Add(new DatabricksMlModel
                {
                    UniqueId = $"m:{_metastoreId}|#|{cat}|#|{sch}|#|{name}",
                    ParentKey = $"s:{_metastoreId}|#|{cat}|#|{sch}",
                    Name = TruncateName(name), Catalog = cat, Schema = sch,
                    Comment = m["comment"]?.ToString(), Owner = m["owner"]?.ToString(),
                    CreatedAt = m["created_at"]?.ToString(), UpdatedAt = m["updated_at"]?.ToString(),
                    StorageLocation = m["storage_location"]?.ToString(), WebUrl = UrlMlModel(cat, sch, name)
                });
            }
            // The loop ends when the response has no next_page_token, or an empty one.
            pageToken = json?["next_page_token"]?.ToString();
        } while (!string.IsNullOrEmpty(pageToken));
        return all;
    }
}
