/*
 * Holds one Metabase user as init-only values and flattens all fifteen of them into a positional
 * row through ToRow, in declaration order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

public class MetabaseUser : IRowable
{
    /// <summary>
    /// The only non-nullable property; every other value may be null and passes into the row as
    /// null.
    /// </summary>
    public string UniqueId { get; init; } = null!;

    public string? Name { get; init; }

    public string? Email { get; init; }

    public string? FirstName { get; init; }

    public string? LastName { get; init; }

    public bool? IsSuperuser { get; init; }

    public bool? IsQbnewb { get; init; }

    public int? TenantId { get; init; }

    public DateTime? DateJoined { get; init; }

    public DateTime? LastLogin { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? Locale { get; init; }

    public bool? IsActive { get; init; }

    public bool? HasInvitedSecondUser { get; init; }

    public bool? HasQuestionAndDashboard { get; init; }

    /// <summary>
    /// Reordering or inserting an entry shifts the index of every later value in the row.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        Name,
        Email,
        FirstName,
        LastName,
        IsSuperuser,
        IsQbnewb,
        TenantId,
        DateJoined,
        LastLogin,
        UpdatedAt,
        Locale,
        IsActive,
        HasInvitedSecondUser,
        HasQuestionAndDashboard,
    ];
}
