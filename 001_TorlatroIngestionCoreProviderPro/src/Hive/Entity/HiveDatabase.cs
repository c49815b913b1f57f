/*
 * Holds one Hive database's metadata and flattens it into a positional row through ToRow.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveDatabase value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveDatabase : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public string? Location { get; init; }

    public string? Owner { get; init; }

    public string? ManagedLocation { get; init; }

    public string? OwnerType { get; init; }

    /// <summary>
    /// Emits eight values, and the second slot is always null: that is the position where the other
    /// entities in this namespace put ParentKey.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        null,
        Name,
        Description,
        Location,
        Owner,
        ManagedLocation,
        OwnerType,
    };
}
