/*
 * Carries one field of a collection schema and flattens it into a row, turning each flag into
 * yes/no text through MilvusJson.YesNo.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// One field of a collection schema.
/// </summary>
public sealed class MilvusField : IRowable
{
    public string UniqueId { get; init; } = null!;
    public string ParentKey { get; init; } = null!;        // MilvusCollection

    public object? Name { get; init; }
    public object? Description { get; init; }

    public object? DataType { get; init; }

    public object? ElementType { get; init; }

    /// <summary>
    /// Dim, MaxLength and MaxCapacity are nullable, so a field type without that setting leaves the
    /// cell null.
    /// </summary>
    public long? Dim { get; init; }

    public long? MaxLength { get; init; }

    public long? MaxCapacity { get; init; }

    public object? IsPrimaryKey { get; init; }

    public object? AutoId { get; init; }

    public object? IsPartitionKey { get; init; }

    public object? IsClusteringKey { get; init; }

    public object? Nullable { get; init; }

    public object? DefaultValue { get; init; }

    /// <summary>
    /// A plain long, so it is written as 0 when not set.
    /// </summary>
    public long OrdinalPosition { get; init; }
    public object? FieldId { get; init; }

    /// <summary>
    /// IsFunctionOutput and ElementNullable are real bools, unlike the object-typed flags, but they
    /// go through the same YesNo conversion.
    /// </summary>
    public bool IsFunctionOutput { get; init; }

    public string? TypeParams { get; init; }

    public bool ElementNullable { get; init; }

    public string? TypeSchema { get; init; }

    public string? FieldPath { get; init; }

    public object? ExternalField { get; init; }

    /// <summary>
    /// Each value's position in this array is its output column. Reordering, including moving
    /// ElementNullable from between TypeParams and TypeSchema, changes which column each value
    /// lands in.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        UniqueId, ParentKey, Name, Description, DataType, ElementType, Dim, MaxLength, MaxCapacity,
        MilvusJson.YesNo(IsPrimaryKey), MilvusJson.YesNo(AutoId), MilvusJson.YesNo(IsPartitionKey),
        MilvusJson.YesNo(IsClusteringKey), MilvusJson.YesNo(Nullable), DefaultValue,
        OrdinalPosition, FieldId, MilvusJson.YesNo(IsFunctionOutput),
        TypeParams, MilvusJson.YesNo(ElementNullable), TypeSchema, FieldPath, ExternalField,
    };
}
