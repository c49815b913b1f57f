/*
 * Holds one Metabase table's metadata plus the list of its fields, and flattens the table's own
 * values into a positional row through ToRow. The Fields list is not part of that row, so each
 * MetabaseField yields its own row through its own ToRow.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

public class MetabaseTable : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Schema { get; init; }

    public string? Description { get; init; }

    public string EntityType { get; init; } = null!;

    public int ViewCount { get; init; }

    public bool ShowInGettingStarted { get; init; }

    /// <summary>
    /// Nullable, unlike ShowInGettingStarted and IsUpload, so an unknown active state stays null in
    /// the row instead of becoming false.
    /// </summary>
    public bool? Active { get; init; }

    public string? VisibilityType { get; init; }

    public string FieldOrder { get; init; } = null!;

    public bool IsUpload { get; init; }

    public string InitialSyncStatus { get; init; } = null!;

    public string DisplayName { get; init; } = null!;

    /// <summary>
    /// A long, so row estimates beyond the int range still fit.
    /// </summary>
    public long EstimatedRowCount { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? Caveats { get; init; }

    public string? PointsOfInterest { get; init; }

    /// <summary>Number of fields on this table.</summary>
    public int FieldCount { get; init; }

    /// <summary>Number of segments defined for this table.</summary>
    public int SegmentCount { get; init; }

    /// <summary>Number of metrics defined for this table.</summary>
    public int MetricCount { get; init; }

    /// <summary>
    /// Fields owned by this table.
    /// </summary>
    public List<MetabaseField> Fields { get; set; } = [];

    /// <summary>
    /// FieldCount is stored, not computed from Fields, so the two can disagree, and the row carries
    /// the stored count. Positions are fixed, so reordering or inserting entries shifts every later
    /// column.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        Schema,
        Description,
        EntityType,
        ViewCount,
        ShowInGettingStarted,
        Active,
        VisibilityType,
        FieldOrder,
        IsUpload,
        InitialSyncStatus,
        DisplayName,
        EstimatedRowCount,
        CreatedAt,
        UpdatedAt,
        Caveats,
        PointsOfInterest,
        FieldCount,
        SegmentCount,
        MetricCount,
    ];

}
