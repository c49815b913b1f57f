/*
 * Holds the metadata and statistics of one Hive table and flattens them into a 26-value positional
 * row via ToRow. Descriptive fields and flags are kept as strings. Counts and sizes are nullable
 * longs, so an absent statistic stays null instead of becoming zero.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveTable value-object for the Hive metadata pipeline.
/// </summary>
public sealed class HiveTable : IRowable
{
    /// <summary>
    /// UniqueId, ParentKey and Name default to null!, so an object built without them emits nulls
    /// in the first three slots of the row.
    /// </summary>
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? TableType { get; init; }

    public string? Description { get; init; }

    public string? Location { get; init; }

    public string? InputFormat { get; init; }

    public string? OutputFormat { get; init; }

    public string? Serde { get; init; }

    public string? Owner { get; init; }

    public string? CreateTime { get; init; }

    public string? IsTransactional { get; init; }

    public string? PartitionKeys { get; init; }

    public long? NumRows { get; init; }

    public long? RawDataSize { get; init; }

    public string? OwnerType { get; init; }

    public string? TransactionalProperties { get; init; }

    public long? PartitionCount { get; init; }

    public long? TotalSize { get; init; }

    public long? NumFiles { get; init; }

    public string? Compressed { get; init; }

    public long? NumBuckets { get; init; }

    public string? BucketColumns { get; init; }

    public string? LastAccessTime { get; init; }

    public string? RawTableType { get; init; }

    public string? TranslatedToExternal { get; init; }

    /// <summary>
    /// Entries follow property declaration order, 26 in all, so inserting one shifts the index of
    /// every later value; for example NumRows sits at index 13.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId,
        ParentKey,
        Name,
        TableType,
        Description,
        Location,
        InputFormat,
        OutputFormat,
        Serde,
        Owner,
        CreateTime,
        IsTransactional,
        PartitionKeys,
        NumRows,
        RawDataSize,
        OwnerType,
        TransactionalProperties,
        PartitionCount,
        TotalSize,
        NumFiles,
        Compressed,
        NumBuckets,
        BucketColumns,
        LastAccessTime,
        RawTableType,
        TranslatedToExternal,
    };
}
