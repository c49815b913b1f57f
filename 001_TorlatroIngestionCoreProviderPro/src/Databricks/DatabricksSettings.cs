using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// Options for the Databricks extraction scan. Every field is defined as an <c>init</c> property
/// carrying its default.
/// </summary>
public sealed class DatabricksSettings
{
    /// <summary>Trailing day window for dependency / lineage / test-run extraction (includes today).</summary>
    public int LineageDays { get; init; } = 90;

    /// <summary>Scan CHECK / PRIMARY KEY / FOREIGN KEY constraints.</summary>
    public bool ScanConstraints { get; init; } = true;

    /// <summary>Scan Unity Catalog tags (schema / table / column).</summary>
    public bool ScanTags { get; init; } = true;

    /// <summary>Scan column-mask (MASK) annotations.</summary>
    public bool ScanColumnMasks { get; init; } = true;

    /// <summary>Scan row-filter (ROW FILTER) annotations.</summary>
    public bool ScanRowFilters { get; init; } = true;

    /// <summary>Scan Lakeview dashboards and their datasets.</summary>
    public bool ScanDashboards { get; init; } = true;

    /// <summary>Scan Genie spaces and their sample questions.</summary>
    public bool ScanGenieSpaces { get; init; } = true;

    /// <summary>Scan registered ML models per schema.</summary>
    public bool ScanMlModels { get; init; } = true;

    /// <summary>Scan external locations.</summary>
    public bool ScanExternalLocations { get; init; } = true;

    /// <summary>
    /// Off unless set, unlike most scan switches here, which default to true.
    /// </summary>
    public bool ScanDataClassification { get; init; }

    /// <summary>
    /// Off unless set; storage credentials are only scanned when explicitly enabled.
    /// </summary>
    public bool ScanStorageCredentials { get; init; }

    /// <summary>Provider mode.</summary>
    public string ProviderMode { get; init; }

    /// <summary>Server-side statement timeout for SQL statement execution.</summary>
    public int StatementTimeoutSeconds { get; init; } = 300;

    /// <summary>Poll interval for async statement execution.</summary>
    public int StatementPollIntervalMs { get; init; } = 500;

    /// <summary>
    /// Client-side HTTP timeout, separate from the server-side statement timeout above.
    /// </summary>
    public int HttpTimeoutSeconds { get; init; } = 60;

    /// <summary>Display name of the metastore object.</summary>
    public string MetastoreDisplayName { get; init; }

    /// <summary>Include notebooks and their dependencies.</summary>
    public bool ScanNotebooks { get; init; } = true;

    /// <summary>Max number of tables run through the per-column chunk statistics query.</summary>
    public int ColumnChunkTableBudget { get; init; } = 2500;

    /// <summary>Total column budget across the chunk-stats pass.</summary>
    public int ColumnChunkColumnBudget { get; init; } = 60000;

    /// <summary>Upper bound on parallel fan-out of SQL-statement work.</summary>
    public int SqlStatementConcurrency { get; init; } = 4;

    /// <summary>
    /// The scan switches from here on default to true, so a setting must turn them off explicitly.
    /// </summary>
    public bool ScanWarehouses { get; init; } = true;

    public bool ScanJobs { get; init; } = true;

    public bool ScanPipelines { get; init; } = true;

    public bool ScanLineage { get; init; } = true;

    /// <summary>
    /// The three notebook-name sources can each be turned off on their own.
    /// </summary>
    public bool NotebookNamesFromAudit { get; init; } = true;

    public bool NotebookNamesFromJobs { get; init; } = true;

    public bool NotebookNamesFromQueryHistory { get; init; } = true;

    /// <summary>
    /// Works with the REST concurrency and per-run table cap settings that follow.
    /// </summary>
    public bool ConstraintsFromRest { get; init; } = true;

    /// <summary>Bounded parallelism for the per-table constraints enrichment.</summary>
    public int ConstraintRestConcurrency { get; init; } = 4;

    /// <summary>Cap on tables enriched with constraints per run.</summary>
    public int ConstraintRestMaxTables { get; init; } = 5000;

    /// <summary>Emit lineage edges to Databricks system catalog objects.</summary>
    public bool KeepSelfLineage { get; init; } = true;

    /// <summary>Which mechanism supplies table lineage rows.</summary>
    public string TableLineageSource { get; init; }

    /// <summary>Which mechanism supplies column lineage rows.</summary>
    public string ColumnLineageSource { get; init; }

    /// <summary>Limit the workspace objects to the scanned catalogs.</summary>
    public bool LimitWorkspaceObjectsToCatalogs { get; init; }

    /// <summary>
    /// The init accessor turns a null list into an empty one, so readers never see null; empty
    /// means no filter from this list.
    /// </summary>
    public List<string> CatalogsIncludeList {
        get => _catalogsIncludeList;
        init => _catalogsIncludeList = value ?? new List<string>();
    }

    /// <summary>
    /// Null becomes an empty list, just as for the include list.
    /// </summary>
    public List<string> CatalogsExcludeList {
        get => _catalogsExcludeList;
        init => _catalogsExcludeList = value ?? new List<string>();
    }

    /// <summary>
    /// Null becomes an empty list; entries are qualified schema names.
    /// </summary>
    public List<string> QualifiedSchemasIncludeList {
        get => _qualifiedSchemasIncludeList;
        init => _qualifiedSchemasIncludeList = value ?? new List<string>();
    }

    /// <summary>
    /// Null becomes an empty list, as for the other filter lists.
    /// </summary>
    public List<string> QualifiedSchemasExcludeList {
        get => _qualifiedSchemasExcludeList;
        init => _qualifiedSchemasExcludeList = value ?? new List<string>();
    }

    /// <summary>
    /// Start empty so the null-free rule also holds when a list is never assigned.
    /// </summary>
    private List<string> _catalogsIncludeList = new();
    private List<string> _catalogsExcludeList = new();
    private List<string> _qualifiedSchemasIncludeList = new();
    private List<string> _qualifiedSchemasExcludeList = new();
}
