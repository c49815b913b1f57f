/*
 * String keys, each prefixed core_databricks_api_, for the catalog, schema, table lineage and
 * column lineage results.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

internal static class DatabricksOldResult
{
    public const string Catalog = "core_databricks_api_catalog";
    public const string Schema = "core_databricks_api_schema";
    public const string TableLineage = "core_databricks_api_table_lineage";
    public const string ColumnLineage = "core_databricks_api_column_lineage";
}
