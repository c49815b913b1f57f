namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// The field order of each Milvus message type: the order in which an entity's attributes are written.
/// </summary>
public static class MilvusFieldOrder
{
    /// <summary>The message type -> its field names in order.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ByMessageType =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["core_milvus_database"] = ["object_key", "parent_object_key", "name", "collection_count", "properties", "db_id"],
            ["core_milvus_collection"] =
            [
                "object_key", "parent_object_key", "name", "description", "collection_id", "row_count", "shards_num", "partitions_num",
                "consistency_level", "enable_dynamic_field", "auto_id", "load_state",
                "ttl_seconds", "aliases", "field_count", "functions", "properties",
                "external_source", "external_spec"
            ],
            ["core_milvus_field"] =
            [
                "object_key", "parent_object_key", "name", "description", "data_type", "element_type", "dim", "max_length", "max_capacity",
                "is_primary_key", "auto_id", "is_partition_key", "is_clustering_key",
                "nullable", "default_value", "ordinal_position", "field_id", "is_function_output", "type_params",
                "element_nullable", "type_schema", "field_path", "external_field"
            ],
            ["core_milvus_partition"] = ["object_key", "parent_object_key", "name", "row_count", "is_auto_partition"],
            ["core_milvus_index"] =
                ["object_key", "parent_object_key", "name", "field_name", "index_type", "metric_type", "index_state", "indexed_rows", "total_rows", "pending_rows", "params", "fail_reason", "field_object_key"],
            ["core_milvus_relation"] = ["from_object_key", "to_object_key", "function_name", "function_type"]
        };
}
