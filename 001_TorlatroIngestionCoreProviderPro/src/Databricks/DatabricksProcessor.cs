/*
 * Reads primary and foreign key constraints for tables through a REST table endpoint and merges
 * them into column rows that already carry SQL's key flags. PlanConstraintTables groups the rows'
 * tables by catalog and schema and drops catalogs where SQL already flagged a key. The core method
 * reads one probe table per schema, reads the other tables only for schemas whose probe did not
 * read in full or was browse-only, and retries failed reads once. ParseTableConstraints turns each
 * successful payload into constraint records, flagged column keys and foreign-key edges, all built
 * as "|#|"-separated keys with "t:" and "tc:" prefixes. The rows are then changed in place, and
 * the constraints and edges are appended to the processor's lists.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// Databricks v2 - Unity Catalog metadata, with lineage read from the
/// <c>system.access.table_lineage</c> and <c>system.access.column_lineage</c> system tables.
/// </summary>
public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// The column names looked up, ignoring case, to find the flag cells; when one is absent its
    /// index is -1 and no flags of that kind are written, though constraints and edges are still
    /// gathered.
    /// </summary>
    internal const string IsPrimaryKeyColumn = "is_primary_key";
    internal const string IsForeignKeyColumn = "is_foreign_key";
    /// <summary>
    /// The Type values given to each collected constraint, chosen by whether the item had a
    /// primary_key_constraint; the summary log counts keys by them.
    /// </summary>
    internal const string PrimaryKeyType = "PRIMARY KEY";
    internal const string ForeignKeyType = "FOREIGN KEY";

    private (List<object[]> Rows, IReadOnlyList<string> Columns)? _pendingConstraints;

    private readonly ILogger<DatabricksProcessor> _logger;
    private readonly string _outPath;

    private readonly HttpClient _client;

    private readonly HttpClient _bareClient;

    private readonly ITimeService _timeService;

    private Dictionary<string, string>? _scannedKeysIgnoreCase;

    private List<object[]>? _pendingMetricViewRows;

    private List<Dictionary<string, object>>? _pendingNotebookRows;

    private (string, List<object[]>)? _pendingJobNotebook;

    private DatabricksConnectionOptions _opts;
    private DatabricksSettings _settings;
    private string _hostname;
    private string _workspaceId;
    private string _metastoreId;
    private string _metastoreName;

    private const string FkRelationMessageType = "core_databricks_v2_fk_relation";
    internal const string WithheldMessageType = "core_databricks_v2_data_classification";
    private const string CustomProviderMode = "custom";
    internal const int RestMaxAttempts = 5;

    private Dictionary<string, Dictionary<string, long>>? _schemaColumnCounts;

    internal const int MaxNameLength = 200;
    internal const string DefaultTableLineageSource = "system.access.table_lineage";
    internal const string DefaultColumnLineageSource = "system.access.column_lineage";
    internal const string TableLineageSourceParam = "table_lineage_source";
    internal const string ColumnLineageSourceParam = "column_lineage_source";
    internal const string TableLineageSourceSetting = "tableLineageSource";
    internal const string ColumnLineageSourceSetting = "columnLineageSource";
    /// <summary>
    /// One name part of a lineage source: either a bare run of letters, digits and underscores, or
    /// a backtick-quoted part holding no backtick or control character.
    /// </summary>
    private const string LineageSourcePart = @"(?:[A-Za-z0-9_]+|`[^`\p{Cc}]+`)";
    internal const string FromFallbackColumn = "from_fallback_key";
    internal const string ToFallbackColumn = "to_fallback_key";

    private int _notebookEndpointsRemapped;
    private int _notebookEndpointsWithoutFallback;

    internal const string FromNotebookColumn = "from_notebook_key";
    internal const string ToNotebookColumn = "to_notebook_key";

    private int _notebookEndpointsUpgraded;
    private int _notebookEndpointsKeptOnJob;

    internal const int NotebookIdsPerStatement = 500;

    internal const int AuditRetentionDays = 365;

    internal const int MaxNotebookJobLookups = 500;

    internal const int MaxNotebookPathLookups = 1000;

    private const int MaxJobTaskPages = 20;

    internal const string LimitWorkspaceObjectsSetting = "limitWorkspaceObjectsToCatalogs";

    private bool _producerScopeDone;

    private HashSet<string>? _producerScope;

    private bool _warehouseScopeDone;

    private HashSet<string>? _warehouseScope;

    /// <summary>
    /// The index of the named column, ignoring case; <paramref name="fallback"/> when no columns are known, -1 when the column is missing.
    /// </summary>
    internal static int ColumnIndex(IReadOnlyList<string> columns, string name, int fallback)
    {
        // An empty or null list means the caller has no header, so the positional fallback
        // applies; the core passes 0 for object_key and 1 for parent_object_key.
        if (columns == null || columns.Count == 0)
        {
            return fallback;
        }

        // Example: columns [object_key, PARENT_OBJECT_KEY] with name parent_object_key give 1; a
        // list without the name gives -1, which callers treat as missing.
        for (var i = 0; i < columns.Count; i++)
        {
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The catalog, schema and table of a table key in the given metastore; null for any other key.
    /// </summary>
    internal static (string catalog, string schema, string table)? ParseTableKey(string key, string metastoreId)
    {
        // The metastore id is part of the prefix, so keys from another metastore, and column keys
        // starting with "tc:", return null.
        string prefix = "t:" + metastoreId + "|#|";
        if (key == null || !key.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Example: with metastore m1, "t:m1|#|sales|#|dbo|#|orders" yields (sales, dbo, orders);
        // "t:m1|#|sales|#|dbo" has two segments and yields null, as does a key with any empty
        // segment.
        string[] segments = key[prefix.Length..].Split("|#|");
        return segments.Length == 3 && segments.All(s => s.Length > 0)
            ? (segments[0], segments[1], segments[2])
            : null;
    }

    /// <summary>True for a real boolean true or the text "true".</summary>
    private static bool IsTrue(object cell) => cell is bool flag ? flag
        : string.Equals(cell?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The distinct source tables behind the column rows, grouped by catalog and schema with
    /// sorted, de-duplicated names, leaving out the catalogs whose columns a SQL primary or foreign key
    /// already put a flag on; those catalogs are returned as well.
    /// </summary>
    internal static (IReadOnlyList<SchemaTables> Schemas, IReadOnlySet<string> SeenBySql) PlanConstraintTables(
        IEnumerable<object[]> columnRows, int parentIdx, int pkIdx, int fkIdx, string metastoreId)
    {
        // Ordinal ordering on catalog and then schema fixes the order of the returned schemas, and
        // each table set is ordinal sorted and de-duplicated, so the probe picked as Tables[0] is
        // the same on every run for the same rows.
        var byCatalogSchema = new SortedDictionary<(string Catalog, string Schema), SortedSet<string>>(Comparer<(string, string)>.Create(
            (a, b) =>
            {
                int cmp = string.CompareOrdinal(a.Item1, b.Item1);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Item2, b.Item2);
            }))
            ;
        var seenBySql = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in columnRows)
        {
            // A missing parent index, a row too short to hold it, or a parent that isn't a table
            // key of this metastore skips the row.
            if (parentIdx < 0 || row.Length <= parentIdx || ParseTableKey(row[parentIdx]?.ToString(), metastoreId) is not (string catalog, string schema, string name))
            {
                continue;
            }

            // One flagged column marks its whole catalog. Example: rows for c1.s1.a, c1.s1.b and
            // c2.s1.x with x flagged give seenBySql {c2} and a single schema entry (c1, s1, [a,
            // b]).
            if ((pkIdx >= 0 && row.Length > pkIdx && IsTrue(row[pkIdx])) || (fkIdx >= 0 && row.Length > fkIdx && IsTrue(row[fkIdx])))
            {
                seenBySql.Add(catalog);
            }

            if (!byCatalogSchema.TryGetValue((catalog, schema), out var tables))
            {
                byCatalogSchema[(catalog, schema)] = tables = new SortedSet<string>(StringComparer.Ordinal);
            }

            tables.Add(name);
        }

        // The filter runs only after every row is seen, so a catalog is dropped even for schemas
        // whose rows came before its flagged row.
        return (byCatalogSchema
            .Where(kv => !seenBySql.Contains(kv.Key.Catalog))
            .Select(kv => new SchemaTables(kv.Key.Catalog, kv.Key.Schema, kv.Value.ToList())).ToList(), seenBySql);
    }

    /// <summary>
    /// One GetTable payload's constraints, in the shape the enrichment rows carry: keys built
    /// from the given catalog, schema and table name.
    /// </summary>
    internal static TableConstraints ParseTableConstraints(JObject table, string metastoreId, string catalog, string schema, string tableName)
    {
        // Column keys add the column name as a fifth segment after the table parts, e.g.
        // tc:m1|#|sales|#|dbo|#|orders|#|id.
        string ColumnKey(string c, string q, string t, string col) =>
            $"tc:{metastoreId}|#|{c}|#|{q}|#|{t}|#|{col}";

        var result = new TableConstraints();
        string tableKey = $"t:{metastoreId}|#|{catalog}|#|{schema}|#|{tableName}";
        // A null table, or one without a table_constraints array, yields an empty result.
        foreach (var item in table?["table_constraints"] as JArray ?? new JArray())
        {
            JObject pk = SafeJson.Obj(item!["primary_key_constraint"]);
            JObject fk = SafeJson.Obj(item["foreign_key_constraint"]);
            // When an item carries both specs, the primary key spec wins and the item is not
            // treated as a foreign key.
            JObject spec = pk ?? fk;
            string constraintName = spec?["name"]?.ToString();
            // Items with neither spec or without a usable name are only counted in Unsupported,
            // which the summary log reports as skipped constraints.
            if (spec == null || string.IsNullOrWhiteSpace(constraintName))
            {
                result.Unsupported++;
                continue;
            }

            result.Constraints.Add(new RestConstraint(
                tableKey + "|#|constraint=" + constraintName,
                tableKey, TruncateName(constraintName), pk != null ? PrimaryKeyType : ForeignKeyType));

            // Child columns keep their order and empty entries, so positions still line up with
            // parent_columns when the edges are paired below.
            var children = (spec["child_columns"] as JArray ?? new JArray()).Select(c => c.ToString()).ToList();
            foreach (string column in children.Where(c => c.Length > 0))
            {
                (pk != null ? result.PrimaryKeyColumns : result.ForeignKeyColumns).Add(ColumnKey(catalog, schema, tableName, column));
            }

            // Backticks are stripped before splitting on dots. A primary key has no parent_table,
            // so it splits into one empty part and stops here with no edges.
            string[] parent = (fk?["parent_table"]?.ToString() ?? "").Replace("`", "").Split('.');
            var parents = (fk?["parent_columns"] as JArray ?? new JArray()).Select(c => c.ToString()).ToList();
            if (parent.Length != 3 || parent.Any(p => p.Length == 0))
            {
                continue;
            }

            // Children and parents pair by position up to the shorter list. Example: children [a,
            // b] and parents [x] give one edge a to x, while b still gets a foreign key flag but
            // no edge.
            for (int i = 0; i < Math.Min(children.Count, parents.Count); i++)
            {
                if (children[i].Length > 0 && parents[i].Length > 0)
                {
                    result.ForeignKeyEdges.Add((ColumnKey(catalog, schema, tableName, children[i]), ColumnKey(parent[0], parent[1], parent[2], parents[i])));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sets primary and foreign key flags on the column rows from the constraints the REST table
    /// endpoint returns, and collects those constraints and their foreign-key edges. A failure is
    /// logged and leaves the keys SQL returned.
    /// </summary>
    private async Task EnrichColumnTableFromRest(List<object[]> rows, IReadOnlyList<string> columns)
    {
        // Both settings must be on; an empty row list makes no REST calls.
        if (!_settings.ScanConstraints || !_settings.ConstraintsFromRest || rows.Count == 0)
        {
            return;
        }

        // Any exception, whether from a read or from parsing, is logged and swallowed, so the scan
        // goes on with the keys SQL returned.
        try
        {
            await EnrichColumnTableFromRestCore(rows, columns);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Keys from REST not read ({Type}: {Msg}); primary and foreign keys are the ones SQL returned. Set 'ConstraintsFromRest' to false to stop these reads.", ex.GetType().Name, ex.Message);
        }
    }

    private async Task EnrichColumnTableFromRestCore(List<object[]> rows, IReadOnlyList<string> columns)
    {
        int keyIdx = ColumnIndex(columns, "object_key", 0);
        int parentIdx = ColumnIndex(columns, "parent_object_key", 1);
        int pkIdx = ColumnIndex(columns, IsPrimaryKeyColumn, -1);
        int fkIdx = ColumnIndex(columns, IsForeignKeyColumn, -1);
        // Only the flag indices may be missing; without the object and parent keys no row can be
        // matched to a table.
        if (keyIdx < 0 || parentIdx < 0)
        {
            return;
        }

        var (schemas, seenBySql) = PlanConstraintTables(rows, parentIdx, pkIdx, fkIdx, _metastoreId);
        if (schemas.Count == 0)
        {
            return;
        }

        // A limit of zero or below means no limit. The budget counts table reads, probes included,
        // but not retries.
        int budget = _settings.ConstraintRestMaxTables > 0 ? _settings.ConstraintRestMaxTables : int.MaxValue;
        // At least one read runs at a time, even when the setting is zero or negative.
        int concurrency = Math.Max(1, _settings.ConstraintRestConcurrency);
        var outcomes = new Dictionary<(string Catalog, string Schema, string Table), (TableGetOutcome Outcome, JObject? Payload)>();

        int CountOutcome(TableGetOutcome outcome) => outcomes.Values.Count(v => v.Outcome == outcome);

        // One probe per schema, its first table: a schema whose probe reads in full is left to SQL,
        // any other has its remaining tables read here.
        var probes = schemas.Take(budget).Select(s => (s.Catalog, s.Schema, Table: s.Tables[0])).ToList();
        // Results are matched to the probe list by position, which both loops below rely on.
        var probeResults = await GetTablesBounded(probes, concurrency);
        for (int i = 0; i < probes.Count; i++)
        {
            outcomes[probes[i]] = probeResults[i];
        }

        int sqlCovered = 0;
        var deferred = new List<(string Catalog, string Schema, string Table)>();
        for (int i = 0; i < probes.Count; i++)
        {
            var (outcome, payload) = probeResults[i];
            // A probe that read successfully and isn't browse_only counts as left to SQL, so the
            // other tables of its schema are not read; the probe's own constraints are still
            // parsed below.
            if (outcome == TableGetOutcome.Ok && SafeJson.Val<bool>(payload?["browse_only"]) != true)
            {
                sqlCovered++;
            }
            else
            {
                deferred.AddRange(schemas[i].Tables.Skip(1).Select(t => (schemas[i].Catalog, schemas[i].Schema, t)));
            }
        }

        // Example: a budget of 5 with 3 schemas gives 3 probes. If the deferred list holds 6
        // tables, only 2 are read and overBudget is 4, plus all tables of any schemas that got no
        // probe at all.
        var allowed = deferred.Take(Math.Max(0, budget - probes.Count)).ToList();
        int overBudget = deferred.Count - allowed.Count + schemas.Skip(probes.Count).Sum(s => s.Tables.Count);
        var reads = await GetTablesBounded(allowed, concurrency);
        for (int i = 0; i < allowed.Count; i++)
        {
            outcomes[allowed[i]] = reads[i];
        }

        // Only failed reads go again, once and one at a time. A table the endpoint
        // refused stays refused.
        var failed = outcomes.Where(o => o.Value.Outcome == TableGetOutcome.Failed).Select(o => o.Key).ToList();
        if (failed.Count > 0)
        {
            var retries = await GetTablesBounded(failed, 1);
            for (int i = 0; i < failed.Count; i++)
            {
                outcomes[failed[i]] = retries[i];
            }
        }

        var tableConstraints = new List<TableConstraints>();
        // Only Ok outcomes are parsed, so tables that were denied, not found, rejected or still
        // failed add no constraints.
        foreach (var ((catalog, schema, tableName), (outcome, payload)) in outcomes)
        {
            if (outcome == TableGetOutcome.Ok)
            {
                tableConstraints.Add(ParseTableConstraints(payload!, _metastoreId, catalog, schema, tableName));
            }
        }

        // Case is ignored here and in relevantTables because the row keys may not match the case
        // of the names REST returns.
        var restPrimary = new HashSet<string>(tableConstraints.SelectMany(f => f.PrimaryKeyColumns), StringComparer.OrdinalIgnoreCase);
        var restForeign = new HashSet<string>(tableConstraints.SelectMany(f => f.ForeignKeyColumns), StringComparer.OrdinalIgnoreCase);
        var restEdges = tableConstraints.SelectMany(f => f.ForeignKeyEdges).ToList();

        // The table keys behind every column key REST named, so only rows of those tables are touched.
        var relevantTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string columnKey in restPrimary.Concat(restForeign).Concat(restEdges.SelectMany(e => new[] { e.Item1, e.Item2 })))
        {
            // Example: tc:m1|#|sales|#|dbo|#|orders|#|id loses its "tc:" prefix and its last
            // segment, giving t:m1|#|sales|#|dbo|#|orders.
            relevantTables.Add("t:" + columnKey.Substring(3, columnKey.LastIndexOf("|#|", StringComparison.Ordinal) - 3));
        }

        var restEndpointVariant = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int flagsSet = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            object[] row = rows[i];

            // Rows of tables on which REST named nothing are left untouched.
            if (row.Length <= Math.Max(keyIdx, parentIdx) || row[parentIdx]?.ToString() is not string parent || !relevantTables.Contains(parent))
            {
                continue;
            }

            string objectKey = row[keyIdx]?.ToString()!;
            if (objectKey is null)
            {
                continue;
            }

            // Edge endpoints take the case of the column key the rows carry.
            restEndpointVariant.TryAdd(objectKey, objectKey);

            // A flag is written as the text "true" only when the cell isn't already true, so
            // flagsSet counts just the flags REST added.
            if (pkIdx >= 0 && row.Length > pkIdx && restPrimary.Contains(objectKey) && !IsTrue(row[pkIdx]))
            {
                row[pkIdx] = "true";
                flagsSet++;
            }

            if (fkIdx >= 0 && row.Length > fkIdx && restForeign.Contains(objectKey) && !IsTrue(row[fkIdx]))
            {
                row[fkIdx] = "true";
                flagsSet++;
            }
        }

        // Constraints and edges are appended to the processor's lists, so each call adds to what
        // earlier calls collected.
        _restConstraints.AddRange(tableConstraints.SelectMany(f => f.Constraints));
        foreach ((string from, string to) in restEdges)
        {
            // An endpoint that matches a row takes that row's spelling, with the first row seen
            // winning. Endpoints outside the rows, such as parent tables not in this scan, keep
            // the spelling REST gave.
            _restForeignKeys.Add(new() { FromObjectKey = restEndpointVariant.TryGetValue(from, out string? f) ? f : from, ToObjectKey = restEndpointVariant.TryGetValue(to, out string? t) ? t : to });
        }

        // The skipped-constraint text appears in the log only when the count is above zero.
        int other = tableConstraints.Sum(f => f.Unsupported);
        // The counts come from outcomes after the retry pass, so a table that failed and then read
        // is counted as read.
        _logger.LogInformation(
            "Keys from REST: {Schemas} schema(s) in catalogs where SQL saw no key ({SqlCovered} not BROWSE-only, left to SQL); " +
            "{Read} table(s) read, {Pk} primary key(s) and {Fk} foreign key(s) found, {Flags} column flag(s) set, {Edges} foreign-key edge(s){Unsupported}. " +
            "Not read: {Denied} denied, {NotFound} not found, {Rejected} rejected. Catalogs left to SQL: {SeenBySql}.",
            schemas.Count, sqlCovered, CountOutcome(TableGetOutcome.Ok), tableConstraints.Sum(f => f.Constraints.Count(c => c.Type == PrimaryKeyType)), tableConstraints.Sum(f => f.Constraints.Count(c => c.Type == ForeignKeyType)),
            flagsSet, restEdges.Count, other > 0 ? $", {other} other constraint(s) skipped" : "",
            CountOutcome(TableGetOutcome.Denied), CountOutcome(TableGetOutcome.NotFound), CountOutcome(TableGetOutcome.Rejected), seenBySql.Count > 0 ? string.Join(", ", seenBySql.OrderBy(c => c, StringComparer.Ordinal)) : "none");

        // Counted after the single retry pass, so only tables that failed twice are reported here.
        if (CountOutcome(TableGetOutcome.Failed) is int failedTables && failedTables > 0)
        {
            _logger.LogWarning("Keys from REST: {Failed} table read(s) still failed after the retries (rate limit, 5xx or transport). The run goes on with the keys SQL returned for them; keys that only REST had found on those tables are removed until a later run reads them again. Lower 'ConstraintRestConcurrency' if this repeats, or set 'ConstraintsFromRest' to false.", failedTables);
        }

        // overBudget covers both deferred tables cut by the limit and the tables of schemas that
        // got no probe.
        if (overBudget > 0)
        {
            _logger.LogWarning("Keys from REST: {Skipped} table(s) not read because the run reached ConstraintRestMaxTables ({Budget}); their keys are the ones SQL returned. Raise the limit (0 = none) to read them.", overBudget, _settings.ConstraintRestMaxTables);
        }
    }
}
