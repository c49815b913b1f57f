/*
 * Links two object keys; the id joins them with an arrow, as a→b, while the row holds only the two
 * keys.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka.Entity;

public sealed class KafkaRelationEntity : IRowable
{
    public string UniqueId => $"{FromObjectKey}→{ToObjectKey}";
    public required string FromObjectKey { get; init; }
    public required string ToObjectKey { get; init; }
    public object[] ToRow() => [FromObjectKey, ToObjectKey];
}
