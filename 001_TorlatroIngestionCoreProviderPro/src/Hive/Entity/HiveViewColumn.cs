/*
 * Holds one column of a Hive view, linked by ParentKey, and flattens it into a six-value
 * positional row; unlike a table column it has no partition-key flag.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveViewColumn value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveViewColumn : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    /// <summary>Hive type string, e.g. <c>struct&lt;a:int,b:string&gt;</c>.</summary>
    public string? DataType { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// This is non-nullable, so an unset position is emitted as 0.
    /// </summary>
    public int OrdinalPosition { get; init; }

    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        DataType,
        Description,
        OrdinalPosition,
    };
}
