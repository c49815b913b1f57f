using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

/// <summary>
/// A lineage / contract edge between two Soda objects by stable key, rendered as a
/// 2-column row.
/// </summary>
public sealed class SodaRelation : IRowable
{
    public string? FromObjectKey { get; init; }
    public string? ToObjectKey { get; init; }
    /// <summary>
    /// With a null key the concatenation yields an empty side, e.g. "a-&gt;".
    /// </summary>
    public string UniqueId => FromObjectKey + "->" + ToObjectKey;

    /// <summary>
    /// UniqueId is not part of the row, only the two keys are.
    /// </summary>
    public object?[] ToRow() => [FromObjectKey, ToObjectKey];
}
