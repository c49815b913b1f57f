/*
 * Holds one Milvus database's metadata and turns it into a six-value row through ToRow.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// One Milvus database.
/// </summary>
public sealed class MilvusDatabase : IRowable
{
    public string UniqueId { get; init; } = null!;
    public string ParentKey { get; init; } = null!;          // Instance

    public object? Name { get; init; }

    public long CollectionCount { get; init; }

    public string? Properties { get; init; }
    public string? DbId { get; init; }

    /// <summary>
    /// Columns follow this array order. CollectionCount is a non-null long, so it is written as 0
    /// when not set.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId, ParentKey, Name, CollectionCount, Properties, DbId,
    };
}
