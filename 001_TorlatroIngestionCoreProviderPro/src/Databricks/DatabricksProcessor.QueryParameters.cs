using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    // Resolves the catalogs to scan: every catalog the SP can see, narrowed by
    // the include/exclude settings.
    private async Task<IReadOnlyList<string>> ResolveCatalogsToScan()
    {
        var allCatalogRows = await ExecuteSqlAsync("SELECT catalog_name FROM system.information_schema.catalogs");
        var catalogs = allCatalogRows
            .Select(r => r["catalog_name"]?.ToString())
            .Where(n => !string.IsNullOrEmpty(n))
            .Cast<string>()
            .ToList();

        if (_settings.CatalogsIncludeList.Count > 0)
        {
            var include = new HashSet<string>(_settings.CatalogsIncludeList, StringComparer.OrdinalIgnoreCase);
            catalogs = catalogs.Where(c => include.Contains(c)).ToList();
        }

        if (_settings.CatalogsExcludeList.Count > 0)
        {
            var exclude = new HashSet<string>(_settings.CatalogsExcludeList, StringComparer.OrdinalIgnoreCase);
            catalogs = catalogs.Where(c => !exclude.Contains(c)).ToList();
        }

        return catalogs;
    }

    // information_schema.schemata names its columns catalog_name/schema_name;
    // every other information_schema view the recipe queries uses
    // table_catalog/table_schema, and routines use specific_catalog/specific_schema.
    internal static (string CatCol, string SchCol) QualifiedSchemaColumns(string messageType)
    {
        return messageType switch
        {
            "core_databricks_v2_schema" => ("catalog_name", "schema_name"),
            "core_databricks_v2_function" => ("specific_catalog", "specific_schema"),
            _ => ("table_catalog", "table_schema"),
        };
    }

    // Translates include/exclude qualified-schema patterns into a SQL predicate over
    // the given catalog/schema columns. Patterns are `catalog.schema` with `*`
    // wildcards on either side: `dev.*` (whole catalog), `*.sales` (schema in any
    // catalog), `dev.sales` (one pair), `*.*` (all). Includes OR together; excludes AND
    // together. No patterns at all yields `TRUE` (no filtering).
    //
    // relationAlias, when non-empty, qualifies both columns as <alias>.<col>, so the
    // predicate stays unambiguous in queries that join several relations.
    internal static string BuildQualifiedSchemasPredicateSql(IReadOnlyList<string> includeList, IReadOnlyList<string> excludeList, string catCol, string schCol, string relationAlias = null)
    {
        var catColumn = QualifyColumn(relationAlias, catCol);
        var schColumn = QualifyColumn(relationAlias, schCol);
        var predicates = new List<string>();
        if (includeList.Count > 0)
        {
            var matches = includeList.Select(p =>
            {
                var (c, s) = SplitPattern(p);
                // A `*` side contributes TRUE, so `dev.*` becomes `(cat = 'dev' AND TRUE)`; the
                // side's value is escaped as a string literal before embedding.
                var cPart = c == "*" ? "TRUE" : $"{catColumn} = '{EscapeSqlLiteral(c)}'";
                var sPart = s == "*" ? "TRUE" : $"{schColumn} = '{EscapeSqlLiteral(s)}'";
                return $"({cPart} AND {sPart})";
            });
            // All includes sit inside one parenthesised OR group so they combine with the excludes
            // as a single AND term.
            predicates.Add("(" + string.Join(" OR ", matches) + ")");
        }
        foreach (var p in excludeList)
        {
            var (c, s) = SplitPattern(p);
            var cPart = c == "*" ? "TRUE" : $"{catColumn} = '{EscapeSqlLiteral(c)}'";
            var sPart = s == "*" ? "TRUE" : $"{schColumn} = '{EscapeSqlLiteral(s)}'";
            // Each exclude is its own AND term, so a row is dropped if any exclude pattern matches
            // it, even when an include also matches.
            predicates.Add($"NOT ({cPart} AND {sPart})");
        }

        // With no patterns the predicate is the literal TRUE so the :qualified_schemas_predicate
        // placeholder still forms valid SQL.
        return predicates.Count == 0 ? "TRUE" : string.Join(" AND ", predicates);
    }

    // Empty when the catalog/schema columns are unqualified, so the column
    // composes correctly for queries with no driving relation. The alias
    // is only set by callers whose own FROM/CTE-list is known to be exactly
    // [relation]; see DrivingRelationAlias for the rationale.
    private static string QualifyColumn(string relationAlias, string column) =>
        string.IsNullOrEmpty(relationAlias) ? column : $"{relationAlias}.{column}";

    // Returns the alias of the first FROM relation in the statement, or null when
    // there is none or the word following the relation is a clause keyword
    // (e.g. `FROM system.information_schema.routines WHERE ...`).
    internal static string DrivingRelationAlias(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;
        // Only the first FROM is inspected; backticked or dotted relation names are allowed before
        // the alias.
        var match = Regex.Match(
            sql,
            @"\bFROM\s+[A-Za-z_`][\w.`]*\s+(?<alias>[A-Za-z_]\w*)",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var alias = match.Groups["alias"].Value;
        // A keyword such as WHERE directly after the relation is not an alias, so no alias is
        // returned.
        return RelationTrailerKeywords.Contains(alias) ? null : alias;
    }

    private string BuildQualifiedSchemasPredicateSql(string catCol, string schCol, string relationAlias = null) =>
        BuildQualifiedSchemasPredicateSql(_settings.QualifiedSchemasIncludeList, _settings.QualifiedSchemasExcludeList, catCol, schCol, relationAlias);

    // Narrows the qualified-schemas predicate to one schema chunk of a catalog, so an
    // oversized catalog is split across several statements instead of one that runs
    // past the warehouse's statement timeout. A null or schema-less chunk leaves the
    // predicate unchanged (one statement per catalog).
    internal static string ScopeToChunk(string predicate, string schCol, ColumnChunk? chunk)
    {
        // Callers pass a chunk only when planning split the catalog; a null chunk or one with no
        // schemas keeps the statement catalog-wide.
        if (chunk is not { } c || c.Schemas == null || c.Schemas.Count == 0)
            return predicate;
        // The original predicate is parenthesised so its OR terms cannot bind to the appended
        // IN/NOT IN condition.
        return $"({predicate}) AND {schCol} {(c.Exclude ? "NOT IN" : "IN")} ({QuotedCsv(c.Schemas)})";
    }

    internal static string ChunkContext(string messageType, ColumnChunk chunk)
    {
        // An empty schema list means the unsplit single chunk for the whole catalog.
        if (chunk.Schemas.Count == 0) return messageType + " catalog=" + chunk.Catalog;
        var head = string.Join(",", chunk.Schemas.Take(3));
        var more = chunk.Schemas.Count > 3 ? $"+{chunk.Schemas.Count - 3} more" : "";
        return chunk.Exclude
            ? $"{messageType} catalog={chunk.Catalog} schemas=all except {head}{more}"
            : $"{messageType} catalog={chunk.Catalog} schemas={head}{more}";
    }

    // Greedy first-fit-decreasing pack of a catalog's schemas into chunks holding at most
    // `budget` columns each (a schema bigger than the budget keeps its own chunk). Leftover
    // light schemas -- those that didn't fit any chunk above -- ride in a final EXCLUSION
    // chunk rather than a second bin, so the catch-all never reads whole neighbouring
    // schemas' information_schema.columns/constraints rows.
    internal static IReadOnlyList<ColumnChunk> PlanCatalogChunks(string catalog, IReadOnlyList<(string Name, long Columns)> schemas, int budget)
    {
        ColumnChunk[] single = [new ColumnChunk(catalog, Array.Empty<string>(), false)];
        // A zero or negative budget, a single schema, or a catalog whose total fits the budget all
        // yield one unfiltered chunk, i.e. one statement per catalog.
        if (budget <= 0 || schemas.Count <= 1 || schemas.Sum(s => s.Columns) <= budget)
            return single;

        // Ties on column count are broken by ordinal name so the plan is the same from run to run
        // for the same counts.
        var sorted = schemas.OrderByDescending(s => s.Columns).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        var binSchemas = new List<List<string>>();
        var binWeights = new List<long>();
        foreach (var (name, columns) in sorted)
        {
            int fit = -1;
            for (int i = 0; i < binWeights.Count; i++)
                if (binWeights[i] + columns <= budget) { fit = i; break; }
            if (fit < 0) { binSchemas.Add([name]); binWeights.Add(columns); }
            else { binSchemas[fit].Add(name); binWeights[fit] += columns; }
        }
        // Every schema landed in one bin, so splitting would buy nothing over the single
        // whole-catalog chunk.
        if (binSchemas.Count <= 1) return single;

        // The lightest bin is dropped from the inclusion list; its schemas are covered by the
        // final exclusion chunk instead. Example: bins weighing 900, 700 and 150 give two IN
        // chunks for the 900 and 700 bins plus one NOT IN chunk listing their schemas.
        var order = Enumerable.Range(0, binSchemas.Count).OrderByDescending(i => binWeights[i]).ToList();
        var inclusion = order.Take(order.Count - 1).Select(i => binSchemas[i]).ToList();
        var chunks = inclusion.Select(b => new ColumnChunk(catalog, b, false)).ToList();
        // The exclusion chunk names every schema already included, so it also picks up schemas
        // created after counting, and schemas with no counted columns, without a second pass.
        chunks.Add(new ColumnChunk(catalog,
            inclusion.SelectMany(b => b).OrderBy(s => s, StringComparer.Ordinal).ToList(),
            Exclude: true));
        return chunks;
    }

    private async Task<IReadOnlyList<ColumnChunk>> PlanColumnChunks()
    {
        var counts = await SchemaColumnCounts();
        var plan = new List<ColumnChunk>();
        // An empty list here is not rejected like in RenderParameter; the :catalogs value then
        // renders through whichever branch matches it at substitution time.
        foreach (var catalog in _resolvedCatalogs)
        {
            var schemas = counts.TryGetValue(catalog, out var perSchema)
                ? perSchema.Select(kv => (Name: kv.Key, Columns: kv.Value)).ToList()
                : [];
            var chunks = PlanCatalogChunks(catalog, schemas, _settings.ColumnChunkColumnBudget);
            if (chunks.Count > 1)
                _logger.LogInformation("Catalog '{Catalog}' holds {Columns} column(s) across {Schemas} schema(s); splitting the column queries into {Chunks} statement(s) (ColumnChunkColumnBudget={Budget}).", catalog, schemas.Sum(s => s.Columns), schemas.Count, chunks.Count, _settings.ColumnChunkColumnBudget);
            plan.AddRange(chunks);
        }
        return plan;
    }

    private async Task<Dictionary<string, Dictionary<string, long>>> SchemaColumnCounts()
    {
        // Counts are computed once and cached; later calls, including after a failed query, return
        // the same dictionary.
        if (_schemaColumnCounts != null) return _schemaColumnCounts;
        _schemaColumnCounts = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        // A non-positive ColumnChunkTableBudget turns planning off; the empty result makes every
        // catalog plan as a single chunk.
        if (_settings.ColumnChunkTableBudget <= 0 || _resolvedCatalogs.Count == 0)
            return _schemaColumnCounts;
        try
        {
            var rows = await ExecuteSqlAsync($@"
                SELECT table_catalog, table_schema, COUNT(*) AS columns
                  FROM system.information_schema.columns
                 WHERE table_catalog IN ({QuotedCsv(_resolvedCatalogs)})
                   AND table_schema != 'information_schema'
                   AND table_catalog NOT IN ('system', 'samples')
                   AND {BuildQualifiedSchemasPredicateSql("table_catalog", "table_schema")}
                 GROUP BY table_catalog, table_schema", "chunk planning (columns per schema)");
            foreach (var row in rows)
            {
                var cat = row.TryGetValue("table_catalog", out var c) ? c?.ToString() : null;
                var sch = row.TryGetValue("table_schema", out var s) ? s?.ToString() : null;
                if (string.IsNullOrEmpty(cat) || string.IsNullOrEmpty(sch)) continue;
                row.TryGetValue("columns", out var raw);
                // The driver may hand back the count as long, int or text; anything unparsable
                // counts as 0 columns.
                long n = raw switch { long l => l, int i => i, _ => long.TryParse(raw?.ToString(), out var p) ? p : 0L };
                if (!_schemaColumnCounts.TryGetValue(cat, out var perSchema))
                    _schemaColumnCounts[cat] = perSchema = new Dictionary<string, long>(StringComparer.Ordinal);
                perSchema[sch] = n;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not count columns per schema for chunk planning; falling back to one statement per catalog for the column queries. A catalog large enough to exceed the SQL statement timeout on its own will still fail -- narrow 'Included catalogs' or the qualified-schema lists if that happens.");
            // Partial results are discarded so a failure never produces a plan built from some
            // catalogs' counts only.
            _schemaColumnCounts.Clear();
        }
        return _schemaColumnCounts;
    }

    // Per-query Options are merged in last so user-supplied values are visible
    // as :name parameters inside recipe SQL.
    private IReadOnlyDictionary<string, object> BuildParameterDict(QueryRequest perQuery = null, string messageType = null, IReadOnlyList<string> catalogsOverride = null, ColumnChunk? chunk = null)
    {
        var (catCol, schCol) = QualifiedSchemaColumns(messageType);
        // With no per-query SQL, no alias is found and the predicate columns stay unqualified.
        var relationAlias = DrivingRelationAlias(perQuery?.Query);
        var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["metastore_id"] = _metastoreId!,
            ["workspace_id"] = _workspaceId!,
            ["hostname"] = _hostname!,
            ["catalogs"] = catalogsOverride ?? _resolvedCatalogs,
            ["lineage_days"] = _settings.LineageDays,
            ["qualified_schemas_predicate"] = new SqlFragment(ScopeToChunk(BuildQualifiedSchemasPredicateSql(catCol, schCol, relationAlias), QualifyColumn(relationAlias, schCol), chunk)),
            [TableLineageSourceParam] = _tableLineageSource,
            [ColumnLineageSourceParam] = _columnLineageSource,
        };
        if (perQuery != null)
        {
            // Options are applied last and override any built-in parameter of the same name,
            // matched ignoring case.
            foreach (var kvp in perQuery.Options)
                dict[kvp.Key] = kvp.Value;
        }
        return dict;
    }

    private static (string CatPattern, string SchPattern) SplitPattern(string p)
    {
        // Only the first dot splits; `a.b.c` yields catalog `a` and schema `b.c`. A pattern
        // without a dot matches the whole catalog.
        var dot = p.IndexOf('.');
        return dot >= 0
            ? (p[..dot], p[(dot + 1)..])
            : (p, "*");
    }

    internal static string ResolveWorkspaceId(string explicitWorkspaceId, string host)
    {
        // An explicit id always wins over anything parsed from the host, after trimming.
        if (!string.IsNullOrWhiteSpace(explicitWorkspaceId))
            return explicitWorkspaceId.Trim();
        return ParseWorkspaceIdFromHost(host);
    }

    internal static string ParseWorkspaceIdFromHost(string host)
    {
        // Only hosts containing `adb-<digits>.` yield an id; the first such match wins.
        var match = Regex.Match(host, @"adb-(\d+)\.");
        if (!match.Success)
            throw new InvalidOperationException(
                $"Could not resolve workspace_id from hostname '{host}'. " +
                "Only Azure hosts encode it ('adb-{workspace_id}.{region}.azuredatabricks.net'). " +
                "On AWS (*.cloud.databricks.com) and GCP (*.gcp.databricks.com), set the " +
                "'WorkspaceId' connection option — the o= value in your Databricks workspace URL, " +
                "or Account Console -> Workspaces.");

        return match.Groups[1].Value;
    }

    private string UrlMlModel(string c, string s, string n) => $"{_hostname}/explore/data/models/{c}/{s}/{n}";
    private string UrlExternalLocation(string n) => _hostname + "/explore/data/external-locations/" + n;
    private string UrlStorageCredential(string n) => _hostname + "/explore/data/credentials/" + n;
    private string UrlDashboard(string id) => _hostname + "/dashboardsv3/" + id + "/published";
    private string UrlGenieSpace(string id) => _hostname + "/genie/rooms/" + id;

    // System tables typically emit epoch milliseconds as bigint. Values that are
    // null or not an integer yield null.
    internal static string EpochMsToIso(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null) return null;
        // Non-integer text, including fractional values, yields null rather than an exception.
        if (!long.TryParse(token.ToString(), out var ms)) return null;
        // Milliseconds are kept, and output is always UTC with a Z suffix.
        return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    private string RenderPackageSql(string template, IReadOnlyDictionary<string, object> parameters)
    {
        // rewrite the hardcoded automatic-lineage-source literals to :table_lineage_source /
        // :column_lineage_source before substitution, so the source is configurable.
        return SubstituteParameters(RewriteLineageSources(template), parameters);
    }

    internal static string SubstituteParameters(string template, IReadOnlyDictionary<string, object> parameters)
    {
        // Names without a matching parameter are left as written, so `::` casts or unknown
        // `:words` pass through unchanged. The `\b` stops a name from matching part of a longer
        // identifier.
        return Regex.Replace(template, @":([a-zA-Z_][a-zA-Z0-9_]*)\b", m =>
        {
            var name = m.Groups[1].Value;
            return parameters.TryGetValue(name, out var value)
                ? RenderParameter(name, value)
                : m.Value;
        });
    }

    private static string RenderParameter(string name, object value)
    {
        return value switch
        {
            SqlFragment f => f.Sql,
            LineageSource ls => ls.SqlOrThrow(),
            IReadOnlyList<string> list when list.Count == 0 =>
                throw new InvalidOperationException($"Parameter ':{name}' is an empty list; SQL would produce IN () and fail."),
            IReadOnlyList<string> list => string.Join(",", list.Select(s => $"'{EscapeSqlLiteral(s)}'")),
            string s => $"'{EscapeSqlLiteral(s)}'",
            int or long or short or byte => value.ToString(),
            double or decimal or float => Convert.ToString(value, CultureInfo.InvariantCulture),
            bool b => b ? "TRUE" : "FALSE",
            null => "NULL",
            _ => throw new InvalidOperationException($"Parameter ':{name}' has unsupported type {value.GetType().Name}."),
        };
    }

    /// <summary>
    /// Backslashes are doubled first; doing it after the quote step would not change quotes, but
    /// reversing the order for other replacements could double-escape.
    /// </summary>
    internal static string EscapeSqlLiteral(string s) => s.Replace("\\", "\\\\").Replace("'", "''");

    // Backticks are the canonical SQL identifier delimiter on Databricks.
    // See https://docs.databricks.com/en/sql/language-manual/sql-ref-identifiers.html.
    internal static string EscapeSqlIdentifier(string s) => s.Replace("`", "``");

    // Names shipped to the catalog are capped at MaxNameLength characters.
    [return: NotNullIfNotNull(nameof(name))]
    internal static string TruncateName(string name) =>
        name is null || name.Length <= MaxNameLength ? name : name[..MaxNameLength];

    internal static string TruncateName(string name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? TruncateName(fallback) : TruncateName(name);

    private static string QuotedCsv(IEnumerable<string> values) =>
        string.Join(",", values.Select(s => $"'{EscapeSqlLiteral(s)}'"));

    private string ResolveTableKey(string cat, string sch, string name)
    {
        var suffix = $"{_metastoreId}|#|{cat}|#|{sch}|#|{name}";
        // The prefixes are tried in this order, so a table key wins over a view or materialised
        // view with the same name.
        var candidates = new[] { "t:", "v:", "mv:", "mtv:" }.Select(p => p + suffix).ToList();

        // Pass 1: exact match. Covers the common case where the SQL reference
        // case already matches the scanner-reported case.
        var key = candidates.FirstOrDefault(k => _scannedKeys.Contains(k));
        if (key != null) return key;

        // Pass 2: case-insensitive lookup, falling back to a table key.
        return candidates.Select(ResolveScannedKey).FirstOrDefault(k => k != null)
               ?? "t:" + suffix;
    }

    /// <summary>
    /// Returns the canonical scanned-key for <paramref name="candidate"/> when
    /// known. Exact match resolves in O(1). Case-mismatched references
    /// (e.g. a SQL reference the recipe wrote as <c>workspace.analytics.CUST</c>
    /// against a scanner-emitted <c>workspace.analytics.cust</c>) resolve in
    /// O(1) through a case-insensitive index built on first use.
    /// </summary>
    private string ResolveScannedKey(string candidate)
    {
        if (_scannedKeys.Contains(candidate))
            return candidate;

        if (_scannedKeysIgnoreCase == null)
        {
            // The case-insensitive index is built lazily once; Track keeps it current afterwards.
            _scannedKeysIgnoreCase = new Dictionary<string, string>(_scannedKeys.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var key in _scannedKeys)
                AddIgnoreCase(_scannedKeysIgnoreCase, key);
        }

        return _scannedKeysIgnoreCase.TryGetValue(candidate, out var canonical) ? canonical : null;
    }

    /// Stores key under <paramref name="key" /> only when no existing entry has an
    /// ordinally-smaller value. HashSet iteration order is implementation-
    /// defined, so picking the lexicographically-smallest is what keeps
    /// case-mismatch and case-only-duplicate resolution deterministic.
    private static void AddIgnoreCase(Dictionary<string, string> index, string key)
    {
        // Among keys differing only in case, the ordinally smallest one is kept, independent of
        // HashSet order.
        if (!index.TryGetValue(key, out var existing) || String.CompareOrdinal(key, existing) < 0)
            index[key] = key;
    }

    /// <summary>
    /// Resolves a 1-, 2- or 3-part name against the given default catalog and
    /// schema and returns the matching scanned key, or a "t:"-prefixed key when
    /// none was scanned. Returns null if the name has another number of parts,
    /// an empty or spaced part, or lacks the defaults it needs.
    /// Keys are full <c>t:{meta}|#|{cat}|#|{schema}|#|{name}</c> identities.
    /// </summary>
    private string ResolveBaseKey(string fqn, string defaultCatalog = null, string defaultSchema = null)
    {
        if (string.IsNullOrEmpty(fqn)) return null;
        // Backticks are stripped before splitting, so a quoted name containing a dot splits into
        // extra parts and is rejected.
        var parts = fqn.Replace("`", "").Trim().Split('.');
        // Empty parts (e.g. `a..b`) and parts with spaces are rejected rather than guessed at.
        if (parts.Any(p => p.Length == 0 || p.Contains(' '))) return null;
        return parts.Length switch
        {
            3 => ResolveTableKey(parts[0], parts[1], parts[2]),
            2 when !string.IsNullOrEmpty(defaultCatalog) => ResolveTableKey(defaultCatalog, parts[0], parts[1]),
            1 when !string.IsNullOrEmpty(defaultCatalog) && !string.IsNullOrEmpty(defaultSchema) => ResolveTableKey(defaultCatalog, defaultSchema, parts[0]),
            _ => null
        };
    }

    internal static IReadOnlyList<string> MeasureReferences(string expr) =>
        MeasureRefRe.Matches(expr)
            .Select(m => m.Groups["m"].Success ? m.Groups["m"].Value : m.Groups["m2"].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    internal static string WithoutMeasureReferences(string expr) =>
        MeasureRefRe.Replace(expr, " ");

    private static IEnumerable<string> ExprIdentifiers(string expr)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in ExprIdentRe.Matches(expr))
        {
            var name = m.Groups["c1"].Success ? m.Groups["c1"].Value : m.Groups["c2"].Value;
            // An empty capture is skipped so neither alternative yields an empty identifier.
            if (name.Length == 0) continue;
            if (ExprSqlNoise.Contains(name)) continue;
            if (!seen.Add(name)) continue;
            yield return name;
        }
    }

    // Yields "cat|#|schema|#|name" tuples (case-as-in-SQL) from every
    // FROM/JOIN/REFERENCE 3-part name in the given SQL.
    private static IEnumerable<string> ParseTableRefs(string sql)
    {
        if (string.IsNullOrEmpty(sql)) yield break;
        var seen = new HashSet<string>();
        foreach (Match m in TableRefRe.Matches(sql))
        {
            var key = $"{m.Groups[1]}|#|{m.Groups[2]}|#|{m.Groups[3]}";
            if (seen.Add(key))
                yield return key;
        }
    }

    private void Track(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        // Only newly added keys go into the case-insensitive index, and only once it exists;
        // before that, the lazy build will include them.
        if (_scannedKeys.Add(key) && _scannedKeysIgnoreCase != null)
            AddIgnoreCase(_scannedKeysIgnoreCase, key);
    }

    private void AddDependency(string from, string to)
    {
        // Edges with a missing end are dropped silently rather than stored half-formed.
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return;
        _dependencies.Add(new DatabricksDependency
        {
            FromObjectKey = from,
            ToObjectKey = to,
        });
    }

    private async Task<(string table, string col)> ScanAndSave<T>(DatabricksEntityKey entityKey, Func<Task<List<T>>> scanFn) where T : IRowable
    {
        var items = await scanFn();
        // scanFn runs once; its list is enumerated twice, for rows and for ids.
        return SaveAndTrack(
            items.Select(x => x.ToRow()).ToList(),
            entityKey,
            items.Select(x => x.UniqueId));
    }

    private (string table, string col) SaveAndTrack(List<object[]> rows, DatabricksEntityKey entityKey, IEnumerable<string> uniqueIds)
    {
        // Ids are tracked before saving so lineage resolution sees every scanned key even if rows
        // are written later.
        foreach (var id in uniqueIds) Track(id);
        return SaveEntity(rows, entityKey);
    }

    private (string table, string col) SaveEntity(List<object[]> rows, DatabricksEntityKey entityKey) =>
        SaveEntityRaw(rows, entityKey.Name);
}
