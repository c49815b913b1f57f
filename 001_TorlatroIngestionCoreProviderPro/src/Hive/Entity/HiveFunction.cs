/*
 * Holds one Hive function's metadata, tied to its container by ParentKey, and flattens it into a
 * six-value positional row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveFunction value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveFunction : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? ClassName { get; init; }

    public string? FunctionType { get; init; }

    public string? Owner { get; init; }

    /// <summary>
    /// The array is positional, so reordering its entries changes which value lands in each column
    /// slot.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        ClassName,
        FunctionType,
        Owner,
    };
}
