/*
 * Carries one Milvus collection's metadata and flattens it into a row through ToRow, the IRowable
 * contract.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// One Milvus collection.
/// </summary>
public sealed class MilvusCollection : IRowable
{
    /// <summary>
    /// UniqueId and ParentKey start as null!, so whoever builds the object must set them; ToRow
    /// writes them as the first two columns.
    /// </summary>
    public string UniqueId { get; init; } = null!;
    public string ParentKey { get; init; } = null!;        // MilvusDatabase

    public object? Name { get; init; }

    public object? Description { get; init; }

    public string CollectionId { get; init; } = null!;

    public object? RowCount { get; init; }
    public object? ShardsNum { get; init; }
    public object? PartitionsNum { get; init; }

    public object? ConsistencyLevel { get; init; }

    /// <summary>Written as <c>yes</c>/<c>no</c>.</summary>
    public object? EnableDynamicField { get; init; }
    /// <summary>
    /// Like EnableDynamicField, this is converted through MilvusJson.YesNo in ToRow.
    /// </summary>
    public object? AutoId { get; init; }

    public object? LoadState { get; init; }

    /// <summary>
    /// A nullable number, so an absent TTL leaves the cell null.
    /// </summary>
    public long? TtlSeconds { get; init; }

    public string? Aliases { get; init; }

    public long FieldCount { get; init; }

    public string? Functions { get; init; }

    public string? Properties { get; init; }

    public object? ExternalSource { get; init; }
    public string? ExternalSpec { get; init; }

    /// <summary>
    /// The array order is the column order, so adding or moving a property here shifts every later
    /// column of the collection output.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId, ParentKey, Name, Description, CollectionId,
        RowCount, ShardsNum, PartitionsNum, ConsistencyLevel,
        MilvusJson.YesNo(EnableDynamicField), MilvusJson.YesNo(AutoId),
        LoadState, TtlSeconds,
        Aliases, FieldCount, Functions, Properties, ExternalSource, ExternalSpec,
    };
}
