/*
 * Holds one Hive partition, linked to its table through ParentKey, and flattens it into a
 * five-value positional row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HivePartition value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HivePartition : IRowable
{
    /// <summary>
    /// Defaults to null! only to satisfy nullability checks, so unless an initializer sets it the
    /// row carries null here.
    /// </summary>
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? PartitionSpec { get; init; }

    public string? PartitionValues { get; init; }

    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        PartitionSpec,
        PartitionValues,
    };
}
