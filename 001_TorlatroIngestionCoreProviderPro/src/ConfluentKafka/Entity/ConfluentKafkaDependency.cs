/*
 * Pairs a source and a target object key; ToRow emits only those two.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaDependency : IRowable
{
    /// <summary>
    /// Computed, not stored: keys A and B give "A→B".
    /// </summary>
    public string UniqueId => $"{FromObjectKey}→{ToObjectKey}";
    public string FromObjectKey { get; init; }
    public string ToObjectKey { get; init; }

    public object[] ToRow() => [FromObjectKey, ToObjectKey];
}
