/*
 * Holds one column of a Hive table, linked by ParentKey, and flattens it into a seven-value
 * positional row that includes its ordinal and its partition-key flag.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveTableColumn value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveTableColumn : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    /// <summary>Hive type string, e.g. <c>array&lt;array&lt;string&gt;&gt;</c>.</summary>
    public string? DataType { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// This is a plain int, so an unset ordinal appears in the row as 0 rather than null.
    /// </summary>
    public int OrdinalPosition { get; init; }

    public string? IsPartitionKey { get; init; }

    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        DataType,
        Description,
        OrdinalPosition,
        IsPartitionKey,
    };
}
