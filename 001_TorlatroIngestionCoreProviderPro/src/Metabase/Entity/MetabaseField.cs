/*
 * Carries one Metabase field's metadata as init-only properties and flattens it through ToRow into
 * a 32-value row that follows the declaration order exactly. Non-nullable strings start as null!,
 * so whoever builds the object must set them. Nullable flags keep an unknown value apart from
 * false.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

public class MetabaseField : IRowable
{
    public string UniqueId { get; init; } = null!;

    /// <summary>
    /// Holds the owner's key rather than a reference to the owning object.
    /// </summary>
    public string ParentObjectKey { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public string DatabaseType { get; init; } = null!;

    public string BaseType { get; init; } = null!;

    /// <summary>Effective type of the field.</summary>
    public string EffectiveType { get; init; } = null!;

    public string? SemanticType { get; init; }

    public string? DisplayName { get; init; }

    /// <summary>
    /// Position, DatabasePosition and CustomPosition are separate values, and only CustomPosition
    /// can be null.
    /// </summary>
    public int Position { get; init; }

    public int DatabasePosition { get; init; }

    public bool? Active { get; init; }

    /// <summary>Visibility from the <c>visibility_type</c> column (<c>normal</c> / <c>hidden</c> / <c>sensitive</c>); null when unset.</summary>
    public string? VisibilityType { get; init; }

    public bool? PreviewDisplay { get; init; }

    /// <summary>Raw <c>has_field_values</c> value as text.</summary>
    public string HasFieldValues { get; init; } = null!;

    /// <summary>
    /// DatabaseRequired and DatabaseIsAutoIncrement are plain bools and read as false when unset,
    /// while the indexed and partitioned flags below are nullable and stay null.
    /// </summary>
    public bool DatabaseRequired { get; init; }

    public bool DatabaseIsAutoIncrement { get; init; }

    public bool? DatabaseIndexed { get; init; }

    public bool? DatabasePartitioned { get; init; }

    /// <summary>Target field id when this column is a foreign key (logical FK pointer, NOT a relation tuple).</summary>
    public int? FkTargetFieldId { get; init; }

    public bool JsonUnfolding { get; init; }

    public int? CustomPosition { get; init; }

    /// <summary>
    /// Non-nullable, so an unset fingerprint version reaches the row as 0 rather than null.
    /// </summary>
    public int FingerprintVersion { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public DateTime? LastAnalyzed { get; init; }

    public string? Caveats { get; init; }

    public string? PointsOfInterest { get; init; }

    public string? Settings { get; init; }

    /// <summary>Distinct value count from Metabase's fingerprint.</summary>
    public long? DistinctCount { get; init; }

    /// <summary>Fraction of nil values from the fingerprint. <c>0..1</c>.</summary>
    public double? NilPercent { get; init; }

    /// <summary>Raw fingerprint JSON.</summary>
    public string? FingerprintJson { get; init; }

    /// <summary>
    /// Values are positional, so adding, removing or reordering an entry shifts the index of every
    /// later value. A new property needs its own entry here to reach the row.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        ParentObjectKey,
        Name,
        Description,
        DatabaseType,
        BaseType,
        EffectiveType,
        SemanticType,
        DisplayName,
        Position,
        DatabasePosition,
        Active,
        VisibilityType,
        PreviewDisplay,
        HasFieldValues,
        DatabaseRequired,
        DatabaseIsAutoIncrement,
        DatabaseIndexed,
        DatabasePartitioned,
        FkTargetFieldId,
        JsonUnfolding,
        CustomPosition,
        FingerprintVersion,
        CreatedAt,
        UpdatedAt,
        LastAnalyzed,
        Caveats,
        PointsOfInterest,
        Settings,
        DistinctCount,
        NilPercent,
        FingerprintJson,
    ];
}
