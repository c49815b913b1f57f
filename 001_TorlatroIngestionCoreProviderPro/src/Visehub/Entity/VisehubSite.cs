using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub.Entity;

/// <summary>
/// One row of the report-level <c>torlatro_visehub_site</c> table.
/// </summary>
public sealed class VisehubSite : IRowable
{
    /// <summary>Stable per-(program, site) key.</summary>
    public string ObjectKey { get; init; } = string.Empty;

    /// <summary>Parent reference.</summary>
    public string ParentObjectKey { get; init; } = string.Empty;

    /// <summary>Display name of the site.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The site's id, when known.</summary>
    public long? SiteId { get; init; }
    /// <summary>
    /// Site columns go out in the same order as ToRow; moving either the property or the ToRow
    /// entry shifts every later column.
    /// </summary>
    public string SiteSlug { get; init; } = string.Empty;

    public string System { get; init; } = string.Empty;

    public string ProgramName { get; init; } = string.Empty;
    /// <summary>
    /// ProgramId and ClientId are nullable and become empty cells when unknown.
    /// </summary>
    public long? ProgramId { get; init; }
    public long? ClientId { get; init; }
    public string ClientName { get; init; } = string.Empty;

    /// <summary>Health score (%).</summary>
    public object? HealthScore { get; init; }

    /// <summary>Total rows the run processed.</summary>
    public object? Records { get; init; }
    public object? ValidRecords { get; init; }
    /// <summary>
    /// Boxed like the scores, so a value that was never measured stays null rather than zero.
    /// </summary>
    public object? MeasuredObjects { get; init; }
    public object? CompletenessScore { get; init; }
    public object? ValidityScore { get; init; }
    public object? ConformityScore { get; init; }
    public object? ConsistencyScore { get; init; }
    public object? UniquenessScore { get; init; }

    /// <summary>
    /// Final column; ToRow returns exactly 20 cells and the importer's table has to match that
    /// count.
    /// </summary>
    public string WebUrl { get; init; } = string.Empty;

    /// <summary>Alias for <see cref="ObjectKey"/>; satisfies <see cref="IRowable"/> for the importer.</summary>
    public string UniqueId => ObjectKey;

    /// <summary>Cell values in column order.</summary>
    public object[] ToRow() =>
    [
        ObjectKey,
        ParentObjectKey,
        Name,
        SiteId,
        SiteSlug,
        System,
        ProgramName,
        ProgramId,
        ClientId,
        ClientName,
        HealthScore,
        Records,
        ValidRecords,
        MeasuredObjects,
        CompletenessScore,
        ValidityScore,
        ConformityScore,
        ConsistencyScore,
        UniquenessScore,
        WebUrl,
    ];
}
