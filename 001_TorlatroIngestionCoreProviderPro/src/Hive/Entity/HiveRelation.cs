using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;

/// <summary>
/// HiveRelation value-object for the Hive metadata pipeline. UniqueId is the
/// "<see cref="FromObjectKey"/>-><see cref="ToObjectKey"/>" concatenation.
/// </summary>
public sealed class HiveRelation : IRowable
{
    public string FromObjectKey { get; init; } = null!;

    public string ToObjectKey { get; init; } = null!;

    public string? SourceKind { get; init; }

    /// <summary>
    /// Computed on every read; keys "a" and "b" give "a-&gt;b".
    /// </summary>
    public string UniqueId { get => FromObjectKey + "->" + ToObjectKey; }

    /// <summary>
    /// Only the two keys are uploaded; SourceKind and UniqueId stay out of the row.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        FromObjectKey,
        ToObjectKey,
    };
}
