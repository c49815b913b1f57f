using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;

/// <summary>
/// An edge entity: one relation row between two entities, referenced by their keys.
/// </summary>
public sealed class MilvusRelationEntity : IRowable
{
    /// <summary>The key of the from-object.</summary>
    public string FromObjectKey { get; init; } = null!;

    /// <summary>The key of the to-object.</summary>
    public string ToObjectKey { get; init; } = null!;

    public object? FunctionName { get; init; }

    public object? FunctionType { get; init; }

    /// <summary>
    /// Built from both keys, so two relations between the same pair share an id whatever their
    /// function.
    /// </summary>
    public string UniqueId => $"{FromObjectKey}->{ToObjectKey}";

    /// <summary>
    /// Column order is the row layout; the id is not among the columns.
    /// </summary>
    public object?[] ToRow() => new object?[] { FromObjectKey, ToObjectKey, FunctionName, FunctionType };
}
