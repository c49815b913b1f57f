using System;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

/// <summary>
/// Dashboard entity — one row per <c>report_dashboard</c>. <see cref="ParametersJson"/> carries
/// the raw JSON string of Metabase's parameter list (each entry typically has an
/// <c>id</c>, <c>name</c>, <c>slug</c>, <c>type</c>, optional <c>required</c> + <c>default</c>);
/// counted client-side and persisted under <see cref="ParametersCount"/>.
/// </summary>
public class MetabaseDashboard : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    /// <summary>
    /// Nullable, so an unknown archive flag stays null in the row rather than becoming false.
    /// </summary>
    public bool? Archived { get; init; }

    /// <summary>
    /// A non-nullable int, so a missing count is uploaded as 0, not null.
    /// </summary>
    public int ViewCount { get; init; }

    public int? CollectionPosition { get; init; }

    public bool? EnableEmbedding { get; init; }

    public bool? ShowInGettingStarted { get; init; }

    public string? Width { get; init; }

    public string? Caveats { get; init; }

    public string? PointsOfInterest { get; init; }

    public bool? AutoApplyFilters { get; init; }

    public int? CacheTtl { get; init; }

    public string? UUID { get; init; }

    public string? EntityId { get; init; }

    public int? CreatorId { get; init; }

    public string? CreatorEmail { get; init; }

    public string? CreatorName { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public DateTime? LastViewedAt { get; init; }

    public DateTime? InitiallyPublishedAt { get; init; }

    public int? LastEditedBy { get; init; }

    public DateTime? LastEditedAt { get; init; }

    /// <summary>Number of filter parameters on the dashboard (size of <see cref="ParametersJson"/> array). <c>0</c> when the column is null.</summary>
    public int ParametersCount { get; init; }

    /// <summary>Verbatim JSON text from <c>report_dashboard.parameters</c> (a JSON array of parameter objects).</summary>
    public string? ParametersJson { get; init; }

    public string? Url { get; init; }

    public string? ModeratedStatus { get; init; }

    /// <summary>
    /// Positional row: ParametersCount and ParametersJson sit side by side, and both must move
    /// together if the schema changes.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        Description,
        Archived,
        ViewCount,
        CollectionPosition,
        EnableEmbedding,
        ShowInGettingStarted,
        Width,
        Caveats,
        PointsOfInterest,
        AutoApplyFilters,
        CacheTtl,
        UUID,
        EntityId,
        CreatorId,
        CreatorEmail,
        CreatorName,
        CreatedAt,
        UpdatedAt,
        LastViewedAt,
        InitiallyPublishedAt,
        LastEditedBy,
        LastEditedAt,
        ParametersCount,
        ParametersJson,
        Url,
        ModeratedStatus,
    ];
}
