using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// Milvus metadata tiers and their short object_key prefixes: database &gt; collection &gt; (field, partition, index), plus the
/// relation.
/// </summary>
public sealed class MilvusEntityKey : SmartEnum<MilvusEntityKey>
{
    /// <summary>
    /// The names equal the MilvusFieldOrder.ByMessageType keys. Orders 1 to 5 follow the hierarchy
    /// from database to index, and Relation, which is not a tier, takes 99.
    /// </summary>
    public static readonly MilvusEntityKey Database = new("core_milvus_database", "db", 1);
    public static readonly MilvusEntityKey Collection = new("core_milvus_collection", "cl", 2);
    public static readonly MilvusEntityKey Field = new("core_milvus_field", "fl", 3);
    public static readonly MilvusEntityKey Partition = new("core_milvus_partition", "pt", 4);
    public static readonly MilvusEntityKey Index = new("core_milvus_index", "ix", 5);
    public static readonly MilvusEntityKey Relation = new("core_milvus_relation", "relation", 99);

    private MilvusEntityKey(string name, string shortName, int order) : base(name, order) => ShortName = shortName;

    /// <summary>The entity key prefix in the object_key, e.g. cl11</summary>
    public string ShortName { get; }
}
