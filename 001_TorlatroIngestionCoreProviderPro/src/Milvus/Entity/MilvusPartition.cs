/*
 * Holds one partition's name, row count and auto-partition flag, and writes them as a five-value
 * row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// One partition of a collection.
/// </summary>
public sealed class MilvusPartition : IRowable
{
    public string UniqueId { get; init; } = null!;
    public string ParentKey { get; init; } = null!;          // MilvusCollection

    public object? Name { get; init; }

    public object? RowCount { get; init; }

    /// <summary>
    /// A plain bool, so it defaults to false; ToRow writes it through MilvusJson.YesNo.
    /// </summary>
    public bool IsAutoPartition { get; init; }

    public object?[] ToRow() => new object?[]
    {
        UniqueId, ParentKey, Name, RowCount, MilvusJson.YesNo(IsAutoPartition),
    };
}
