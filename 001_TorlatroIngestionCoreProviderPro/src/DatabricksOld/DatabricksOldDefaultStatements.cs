/*
 * Holds two parameterised Databricks SQL queries over the system.access lineage tables, one for
 * table edges and one for column edges. Both filter on the source side through the named markers
 * :catalog and :schema, which the caller must bind. Because the filter binds only the source, an
 * edge where the given schema is only the target is not returned.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

internal static class DatabricksOldDefaultStatements
{
    /// <summary>
    /// Selects distinct table edges whose source lies in the bound catalog and schema and whose
    /// source and target table names are both non-null. workspace_id is cast to STRING, and
    /// entity_id, source_id, target_id, default_partition_spec and partition_specs are constant
    /// NULL strings, so every row has the same 21 columns.
    /// </summary>
    public const string TableLinage = """
        SELECT DISTINCT
            account_id,
            metastore_id,
            CAST(workspace_id AS STRING) as workspace_id,
            entity_type,
            CAST(NULL AS STRING) as entity_id,
            CAST(NULL AS STRING) as source_id,
            source_table_full_name,
            source_table_catalog,
            source_table_schema,
            source_table_name,
            source_path,
            source_type,
            target_table_full_name,
            target_table_catalog,
            target_table_schema,
            target_table_name,
            target_path,
            target_type,
            CAST(NULL AS STRING) as target_id,
            CAST(NULL AS STRING) as default_partition_spec,
            CAST(NULL AS STRING) as partition_specs
        FROM system.access.table_lineage
        WHERE
            source_table_catalog = :catalog AND source_table_schema = :schema AND
            source_table_name IS NOT NULL AND target_table_name IS NOT NULL
        """;

    /// <summary>
    /// Same shape as the table query plus source_column_name and target_column_name, giving 23
    /// columns. Rows also need both column names non-null. DISTINCT folds repeated identical edges
    /// into one row.
    /// </summary>
    public const string ColumnLineage = """
        SELECT DISTINCT
            account_id,
            metastore_id,
            CAST(workspace_id AS STRING) as workspace_id,            
            entity_type,
            CAST(NULL AS STRING) as entity_id,
            CAST(NULL AS STRING) as source_id,
            source_table_full_name,
            source_table_catalog,
            source_table_schema,
            source_table_name,
            source_path,
            source_type,
            source_column_name,
            target_table_full_name,
            target_table_catalog,
            target_table_schema,
            target_table_name,
            target_path,
            target_type,
            target_column_name,
            CAST(NULL AS STRING) as target_id,
            CAST(NULL AS STRING) as default_partition_spec,
            CAST(NULL AS STRING) as partition_specs
        FROM system.access.column_lineage
        WHERE
            source_table_catalog = :catalog AND source_table_schema = :schema AND
            source_table_name IS NOT NULL AND target_table_name IS NOT NULL AND
            source_column_name IS NOT NULL AND target_column_name IS NOT NULL
        """;

}
