/*
 * Holds one Metabase collection and flattens it into a positional row through ToRow, with every
 * stored property placed in declaration order. OwnerIdentifier is derived on read and left out of
 * the row.
 */
using System;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

public class MetabaseCollection : IRowable
{
    public string UniqueId { get; init; } = null!;

    /// <summary>
    /// Unlike the other properties this one has a public setter, so the parent key can be assigned
    /// after the object is built.
    /// </summary>
    public string ParentKey { get; set; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public bool IsPersonal { get; init; }

    public bool IsSample { get; init; }

    public bool Archived { get; init; }

    public int? PersonalOwnerId { get; init; }

    /// <summary>
    /// Text form of PersonalOwnerId, so 42 gives "42" and null stays null.
    /// </summary>
    public string? OwnerIdentifier => PersonalOwnerId?.ToString();

    public string Location { get; init; } = null!;

    public string? Slug { get; init; }

    public string? EntityId { get; init; }

    public DateTime? CreatedAt { get; init; }

    public string? Namespace { get; init; }

    public bool CanWrite { get; init; }

    public bool CanDelete { get; init; }

    public string AuthorityLevel { get; init; } = null!;

    public string? Url { get; init; }

    public object?[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        Description,
        IsPersonal,
        IsSample,
        Archived,
        PersonalOwnerId,
        Location,
        Slug,
        EntityId,
        CreatedAt,
        Namespace,
        CanWrite,
        CanDelete,
        AuthorityLevel,
        Url,
    ];
}
