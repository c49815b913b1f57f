/*
 * Holds one Hive view's metadata, including its definition text and size statistics, and flattens
 * it into a 14-value positional row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveView value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveView : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public string? ViewDefinition { get; init; }

    public string? Owner { get; init; }

    public string? CreateTime { get; init; }

    public string? ViewType { get; init; }

    public string? IsMaterialized { get; init; }

    public string? RewriteEnabled { get; init; }

    public string? Location { get; init; }

    public long? NumRows { get; init; }

    public long? TotalSize { get; init; }

    /// <summary>
    /// This is a non-nullable int, so it is 0 when not set, unlike the nullable NumRows and
    /// TotalSize, which stay null when unknown.
    /// </summary>
    public int ColumnCount { get; init; }

    /// <summary>
    /// Follows declaration order and ends with ColumnCount at index 13.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        Description,
        ViewDefinition,
        Owner,
        CreateTime,
        ViewType,
        IsMaterialized,
        RewriteEnabled,
        Location,
        NumRows,
        TotalSize,
        ColumnCount,
    };
}
