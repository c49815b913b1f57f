/*
 * Holds the static tables, regexes and small types that the Databricks processor uses, plus three
 * helpers. The entity key sets sort message types into SQL-backed, optional, lineage and chunked
 * groups. The optional, lineage and chunked sets are all subsets of SqlEntityKeys. The checkbox
 * map links message types to their UI switches. The regexes pull table references, qualified
 * identifiers, measures and lineage sources out of SQL and metric-view YAML. EndpointOf and
 * ResolveColumnDependency read the instance's scanned keys and record counters or dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// Groups items by the label CheckboxFor returns, or by the raw kind when it returns null. Refs
    /// are de-duplicated within each group, and groups are joined with "; ". For example, with no
    /// label for kind "t", the items (t,a), (t,a), (t,b) give "'t' (a, b)". Empty input gives an
    /// empty string.
    /// </summary>
    internal static string DescribeSelectors(IEnumerable<(string Kind, string Ref)> items) =>
        string.Join("; ",
            items.GroupBy(i => CheckboxFor(i.Kind) ?? i.Kind)
                .Select(g => $"'{g.Key}' ({string.Join(", ", g.Select(i => i.Ref).Distinct())})"));

    /// <summary>
    /// Tries each body in array order, looking up "body|#|ident". The first body whose key
    /// ResolveScannedKey resolves adds one dependency from that key to a.colKey, and the loop stops
    /// there. If no body resolves, nothing is recorded.
    /// </summary>
    private void ResolveColumnDependency(string ident, string[] bodies, ref ColumnCreationAssets a)
    {
        foreach (var body in bodies)
        {
            var key = ResolveScannedKey(body + "|#|" + ident);
            if (key == null) continue;
            AddDependency(key, a.colKey);
            return;
        }
    }
    /// <summary>
    /// A null notebook returns the key and touches no counter. Any other call bumps exactly one
    /// counter. If the notebook is among the scanned keys, the notebook becomes the endpoint;
    /// otherwise the endpoint stays on the key.
    /// </summary>
    private string EndpointOf(string key, string? notebook)
    {
        if (notebook == null) return key;
        if (_scannedKeys.Contains(notebook)) { _notebookEndpointsUpgraded++; return notebook; }
        _notebookEndpointsKeptOnJob++;
        return key;
    }

    /// <summary>
    /// Default column names for constraint rows: object key, parent key, constraint name and type.
    /// </summary>
    internal static readonly IReadOnlyList<string> DefaultConstraintColumns =
        ["object_key", "parent_object_key", "constraint_name", "constraint_type"];
    /// <summary>
    /// DateParseHandling.None stops Newtonsoft from turning date-looking strings into DateTime
    /// values, so they are read back exactly as sent.
    /// </summary>
    private static readonly JsonSerializerSettings DateAsStringSettings = new()
    {
        DateParseHandling = DateParseHandling.None
    };
    /// <summary>
    /// Case-insensitive set of message types served by SQL. Some types in CheckboxByMessageType,
    /// such as dashboards and ML models, are not in this set.
    /// </summary>
    private static readonly IReadOnlySet<string> SqlEntityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "core_databricks_v2_catalog", "core_databricks_v2_schema", "core_databricks_v2_table",
        "core_databricks_v2_view", "core_databricks_v2_materialized_view",
        "core_databricks_v2_metric_view", "core_databricks_v2_column_table", "core_databricks_v2_column_view",
        "core_databricks_v2_materialized_view_column", "core_databricks_v2_volume", "core_databricks_v2_function",
        "core_databricks_v2_tag", "core_databricks_v2_column_mask", "core_databricks_v2_row_filter",
        "core_databricks_v2_data_classification", "core_databricks_v2_constraint", "core_databricks_v2_warehouse",
        "core_databricks_v2_job", "core_databricks_v2_pipeline",
        "core_databricks_v2_table_lineage", "core_databricks_v2_column_lineage",
        "core_databricks_v2_fk_relation", "core_databricks_v2_notebook", "core_databricks_v2_query", "core_databricks_v2_job_notebook",
    };
    // Entities whose backing object may legitimately be unavailable.
    private static readonly IReadOnlySet<string> OptionalSqlEntityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "core_databricks_v2_materialized_view_column", "core_databricks_v2_notebook", "core_databricks_v2_query", "core_databricks_v2_job_notebook",
    };
    /// <summary>
    /// The two lineage types. Both are also in SqlEntityKeys and share the "Scan Lineage" checkbox.
    /// </summary>
    private static readonly IReadOnlySet<string> LineageEntityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "core_databricks_v2_table_lineage", "core_databricks_v2_column_lineage",
    };
    /// <summary>
    /// Column entities for tables and views, the types whose queries are marked as chunked.
    /// </summary>
    private static readonly IReadOnlySet<string> ChunkedQueryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "core_databricks_v2_column_table", "core_databricks_v2_column_view",
    };

    // Message type → the checkbox that turns the entity on or off.
    private static readonly IReadOnlyDictionary<string, string> CheckboxByMessageType =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["core_databricks_v2_notebook"] = "Scan Notebooks and SQL Queries",
            // One checkbox drives both entities.
            ["core_databricks_v2_query"] = "Scan Notebooks and SQL Queries",
            ["core_databricks_v2_constraint"] = "Scan Constraints",
            ["core_databricks_v2_tag"] = "Scan Tags",
            ["core_databricks_v2_column_mask"] = "Scan Column Masks",
            ["core_databricks_v2_row_filter"] = "Scan Row Filters",
            ["core_databricks_v2_warehouse"] = "Scan SQL Warehouses",
            ["core_databricks_v2_job"] = "Scan Jobs",
            ["core_databricks_v2_pipeline"] = "Scan Pipelines",
            // Reuses the Jobs checkbox.
            ["core_databricks_v2_job_notebook"] = "Scan Jobs",
            ["core_databricks_v2_table_lineage"] = "Scan Lineage",
            ["core_databricks_v2_column_lineage"] = "Scan Lineage",
            ["core_databricks_v2_external_location"] = "Scan External Locations",
            ["core_databricks_v2_storage_credential"] = "Scan Storage Credentials",
            ["core_databricks_v2_ml_model"] = "Scan ML Models",
            ["core_databricks_v2_dashboard"] = "Scan Dashboards",
            ["core_databricks_v2_dashboard_dataset"] = "Scan Dashboards",
            ["core_databricks_v2_genie_space"] = "Scan Genie Spaces",
            ["core_databricks_v2_genie_sample_query"] = "Scan Genie Spaces",
        };

    /// <summary>
    /// Fixed fifteen-minute limit named for waiting on a SQL warehouse to start.
    /// </summary>
    internal static readonly TimeSpan WarehouseStartupTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// HTTP 429, 500, 502, 503 and 504, kept as plain ints so raw status codes can be checked
    /// directly.
    /// </summary>
    private static readonly IReadOnlySet<int> RestRetryStatuses = new HashSet<int>
        { (int)HttpStatusCode.TooManyRequests, (int)HttpStatusCode.InternalServerError, (int)HttpStatusCode.BadGateway, (int)HttpStatusCode.ServiceUnavailable, (int)HttpStatusCode.GatewayTimeout };
    // Clause keywords and reserved words that can never be the first word after a table name.
    private static readonly IReadOnlySet<string> RelationTrailerKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AS", "WHERE", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "NATURAL",
        "LATERAL", "ON", "USING", "GROUP", "ORDER", "HAVING", "QUALIFY", "LIMIT", "UNION", "INTERSECT",
        "EXCEPT", "WINDOW", "CLUSTER", "DISTRIBUTE", "SORT", "TABLESAMPLE", "PIVOT", "UNPIVOT",
        "LEFT_ANTI", "SEMI", "ANTI"
    };

    /// <summary>
    /// Matches only three-part names after FROM or JOIN, and captures the parts in groups 1 to 3.
    /// Each part may be wrapped in backticks but must be word characters. For example, "FROM
    /// `main`.sales.orders" gives main, sales, orders. Two-part names do not match.
    /// </summary>
    private static readonly Regex TableRefRe = new(
        @"\b(?:FROM|JOIN)\s+`?([A-Za-z_]\w*)`?\.`?([A-Za-z_]\w*)`?\.`?([A-Za-z_]\w*)`?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Metric-view YAML join blocks: '- name: <alias>\n  source: <cat>.<schema>.<obj>'.
    private static readonly Regex MetricViewJoinRe = new(
        @"-\s*name:\s*[""']?(?<alias>[^""'\s]+)[""']?\s*[\r\n]+\s*source:\s*[""']?(?<src>[^""'\s]+)[""']?",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches qualifier.column, with spaces allowed around the dot. Backticked parts land in q or
    /// c, and bare parts in q2 or c2. For example, "t . `my col`" gives q2=t and c=my col.
    /// </summary>
    private static readonly Regex ExprQualifiedIdentRe = new(
        @"(?:`(?<q>[^`]+)`|\b(?<q2>[A-Za-z_]\w*))\s*\.\s*(?:`(?<c>[^`]+)`|\b(?<c2>[A-Za-z_]\w*))",
        RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds a backticked identifier without its ticks, and group 2 holds a bare word.
    /// </summary>
    private static readonly Regex ExprIdentRe = new(@"`([^`]+)`|\b([A-Za-z_]\w*)\b", RegexOptions.Compiled);
    // Metric-view measure references: MEASURE(name) or MEASURE(`name`).
    private static readonly Regex MeasureRefRe = new(
        @"\bMEASURE\s*\(\s*(?:`(?<m>[^`]+)`|(?<m2>[A-Za-z_]\w*))\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive set of SQL functions, keywords and type names, so words like SUM or CAST
    /// found by the identifier regexes can be told apart from real names.
    /// </summary>
    private static readonly HashSet<string> ExprSqlNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "SUM", "COUNT", "AVG", "MIN", "MAX", "DISTINCT", "CASE", "WHEN", "THEN", "ELSE", "END", "AND", "OR", "NOT", "NULL",
        "IS", "IN", "AS", "CAST", "TRY_CAST", "COALESCE", "IF", "IFF", "TRUE", "FALSE", "OVER", "PARTITION", "BY", "ORDER",
        "ROWS", "RANGE", "BETWEEN", "PRECEDING", "FOLLOWING", "CURRENT", "ROW", "INTERVAL", "LIKE", "FILTER", "WHERE",
        "STRING", "INT", "BIGINT", "DOUBLE", "FLOAT", "DECIMAL", "BOOLEAN", "DATE", "TIMESTAMP",
    };
    // Lineage source setting: one to three plain or backticked identifier parts. Identifiers cannot be
    // bound as parameters, so this allow-list is the injection defence - keep it narrow.
    private static readonly Regex LineageSourceRe = new(
        @"\A(?:[A-Za-z0-9_]+|`[^`\p{Cc}]+`)(?:\.(?:[A-Za-z0-9_]+|`[^`\p{Cc}]+`)){0,2}\z",
        RegexOptions.CultureInvariant);
    // Finds system.access lineage table references, skipping string literals, quoted identifiers and comments.
    private static readonly Regex LineageSourceTokenRe = new(
        @"(?<keep>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|`[^`]*`|--[^\r\n]*|/\*.*?\*/)|(?<![\w.$`])system\.access\.(?<table>table_lineage|column_lineage)(?![\w$`])",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// One constraint as returned over REST: its own key, parent key, name and type.
    /// </summary>
    internal sealed record RestConstraint(string Key, string ParentKey, string Name, string Type);

    /// <summary>
    /// Collects one table's constraints along with its primary-key and foreign-key columns.
    /// Foreign-key edges pair source and target column names. Unsupported is a writable count kept
    /// beside the lists.
    /// </summary>
    internal sealed class TableConstraints
    {
        public List<RestConstraint> Constraints { get; } = [];
        public List<string> PrimaryKeyColumns { get; } = [];
        public List<string> ForeignKeyColumns { get; } = [];
        public List<(string SourceColumn, string TargetColumn)> ForeignKeyEdges { get; } = [];
        public int Unsupported { get; set; }
    }

    /// <summary>
    /// Groups table names under one catalog and schema.
    /// </summary>
    internal sealed record SchemaTables(string Catalog, string Schema, IReadOnlyList<string> Tables);

    // Exclude false = Schemas IN (...); Exclude true = !(Schemas IN (...)); Schemas empty = the whole catalog.
    internal readonly record struct ColumnChunk(string Catalog, IReadOnlyList<string> Schemas, bool Exclude);
    /// <summary>
    /// Wraps SQL text in its own type so it is not confused with other strings.
    /// </summary>
    private readonly record struct SqlFragment(string Sql);
    // Resolved lineage source: Sql is null when the source cannot be used, and Error then says why.
    internal sealed record LineageSource(string Setting, string Configured, string Sql, string Error)
    {
        /// <summary>
        /// True only when no source was configured.
        /// </summary>
        public bool IsDefault => Configured == null;
        /// <summary>
        /// Strips backticks before a case-insensitive compare. For example,
        /// "`system`.`access`.`table_lineage`" equals "system.access.table_lineage". A null Sql is
        /// never the system table.
        /// </summary>
        public bool IsSystemTable(string defaultSource) =>
            Sql != null && string.Equals(Sql.Replace("`", ""), defaultSource, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns Sql, or throws with the stored Error when Sql is null.
        /// </summary>
        public string SqlOrThrow() => Sql ??
            throw new DatabricksLineageSourceException(Error);
    }

    // The column a dependency found by ResolveColumnDependency points to.
    private struct ColumnCreationAssets
    {
        /// <summary>
        /// Target key passed as the second argument to AddDependency.
        /// </summary>
        public string colKey;
    }

    /// <summary>
    /// Display details for a notebook. Deleted is nullable, so null, true and false stay three
    /// distinct states.
    /// </summary>
    internal sealed class NotebookNameInfo
    {
        /// <summary>
        /// Notebook path; PathSource sits next to it as a separate string.
        /// </summary>
        public string Path { get; set; }
        public string PathSource { get; set; }
        public string Language { get; set; }
        public bool? Deleted { get; set; }
        /// <summary>
        /// Free-text task label stored with the notebook.
        /// </summary>
        public string TaskLabel { get; set; }
    }
}
