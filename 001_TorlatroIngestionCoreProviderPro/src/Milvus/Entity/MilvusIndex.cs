/*
 * Holds one collection index, with its build progress and parameters, and turns it into a
 * thirteen-value row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// One index of a collection.
/// </summary>
public sealed class MilvusIndex : IRowable
{
    public string UniqueId { get; init; } = null!;
    public string ParentKey { get; init; } = null!;          // MilvusCollection

    public object? Name { get; init; }

    /// <summary>The name of the indexed field.</summary>
    public object? FieldName { get; init; }

    public object? IndexType { get; init; }

    public object? MetricType { get; init; }

    public object? IndexState { get; init; }

    /// <summary>
    /// IndexedRows, TotalRows and PendingRows are untyped objects and are copied into the row
    /// unchanged.
    /// </summary>
    public object? IndexedRows { get; init; }

    public object? TotalRows { get; init; }
    public object? PendingRows { get; init; }

    /// <summary>The index parameters as JSON text.</summary>
    public string? Params { get; init; }

    public object? FailReason { get; init; }

    public string? FieldObjectKey { get; init; }

    /// <summary>
    /// No value here goes through YesNo; each property enters the row as stored, with
    /// FieldObjectKey as the last column.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId, ParentKey, Name, FieldName, IndexType, MetricType, IndexState,
        IndexedRows, TotalRows, PendingRows, Params, FailReason, FieldObjectKey,
    };
}
