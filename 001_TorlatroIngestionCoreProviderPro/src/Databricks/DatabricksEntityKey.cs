/*
 * Defines the closed set of Databricks entity kinds as static instances, each with a full name, a
 * short name and an integer key passed to the SmartEnum base. Every name shares the
 * core_databricks_v2_ prefix. Names, short names and keys are each distinct across the 33
 * instances. Keys sit in spaced ranges rather than running consecutively, so code that relies on
 * key order will not see declaration order.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed class DatabricksEntityKey : SmartEnum<DatabricksEntityKey>
{
    /// <summary>
    /// Compact code for the kind, from a single letter such as "c" for Catalog up to the whole
    /// words used by Dependency and FkRelation.
    /// </summary>
    public string ShortName { get; }

    /// <summary>
    /// The constructor is private, so only the static fields below can create instances and the set
    /// cannot grow at runtime.
    /// </summary>
    private DatabricksEntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }

    public static readonly DatabricksEntityKey Metastore = new("core_databricks_v2_metastore", "mst", 1);
    public static readonly DatabricksEntityKey Catalog = new("core_databricks_v2_catalog", "c", 2);
    public static readonly DatabricksEntityKey Schema = new("core_databricks_v2_schema", "s", 3);
    public static readonly DatabricksEntityKey Table = new("core_databricks_v2_table", "t", 4);
    public static readonly DatabricksEntityKey View = new("core_databricks_v2_view", "v", 5);
    public static readonly DatabricksEntityKey MaterializedView = new("core_databricks_v2_materialized_view", "mv", 6);
    public static readonly DatabricksEntityKey MetricView = new("core_databricks_v2_metric_view", "mtv", 7);
    public static readonly DatabricksEntityKey ColumnTable = new("core_databricks_v2_column_table", "tc", 8);
    public static readonly DatabricksEntityKey ColumnView = new("core_databricks_v2_column_view", "vc", 9);
    public static readonly DatabricksEntityKey MetricViewColumn = new("core_databricks_v2_metric_view_column", "mtvc", 10);
    /// <summary>
    /// Declared next to the other column kinds but given key 14, after MlModel's 13, so declaration
    /// order and key order diverge here.
    /// </summary>
    public static readonly DatabricksEntityKey MaterializedViewColumn = new("core_databricks_v2_materialized_view_column", "mvc", 14);
    public static readonly DatabricksEntityKey Volume = new("core_databricks_v2_volume", "vo", 11);
    public static readonly DatabricksEntityKey Function = new("core_databricks_v2_function", "f", 12);
    public static readonly DatabricksEntityKey MlModel = new("core_databricks_v2_ml_model", "m", 13);
    /// <summary>
    /// Keys 20 to 24 hold the tag, masking, filtering, classification and constraint kinds, which
    /// leaves 15 to 19 unused.
    /// </summary>
    public static readonly DatabricksEntityKey Tag = new("core_databricks_v2_tag", "tag", 20);
    public static readonly DatabricksEntityKey ColumnMask = new("core_databricks_v2_column_mask", "msk", 21);
    public static readonly DatabricksEntityKey RowFilter = new("core_databricks_v2_row_filter", "rf", 22);
    public static readonly DatabricksEntityKey DataClassification = new("core_databricks_v2_data_classification", "dc", 23);
    public static readonly DatabricksEntityKey Constraint = new("core_databricks_v2_constraint", "cn", 24);
    /// <summary>
    /// Keys 30 to 40 and then 45 cover workspace assets, with 41 to 44 unused.
    /// </summary>
    public static readonly DatabricksEntityKey ExternalLocation = new("core_databricks_v2_external_location", "el", 30);
    public static readonly DatabricksEntityKey StorageCredential = new("core_databricks_v2_storage_credential", "sc", 31);
    public static readonly DatabricksEntityKey Warehouse = new("core_databricks_v2_warehouse", "wh", 32);
    public static readonly DatabricksEntityKey Job = new("core_databricks_v2_job", "jb", 33);
    public static readonly DatabricksEntityKey Pipeline = new("core_databricks_v2_pipeline", "pl", 34);
    public static readonly DatabricksEntityKey Dashboard = new("core_databricks_v2_dashboard", "dsh", 35);
    public static readonly DatabricksEntityKey DashboardDataset = new("core_databricks_v2_dashboard_dataset", "dds", 36);
    public static readonly DatabricksEntityKey GenieSpace = new("core_databricks_v2_genie_space", "gs", 37);
    public static readonly DatabricksEntityKey GenieSampleQuery = new("core_databricks_v2_genie_sample_query", "gsq", 38);
    public static readonly DatabricksEntityKey Notebook = new("core_databricks_v2_notebook", "nb", 39);
    public static readonly DatabricksEntityKey Query = new("core_databricks_v2_query", "sq", 40);
    public static readonly DatabricksEntityKey JobNotebook = new("core_databricks_v2_job_notebook", "jbnb", 45);

    /// <summary>
    /// Dependency and FkRelation use the highest keys, 99 and 98, and their short names are whole
    /// words rather than abbreviations.
    /// </summary>
    public static readonly DatabricksEntityKey Dependency = new("core_databricks_v2_dependency", "dependency", 99);

    public static readonly DatabricksEntityKey FkRelation = new("core_databricks_v2_fk_relation", "fk_relation", 98);
}
