/*
 * Carries one ksqlDB object's fields as init-only properties; ToRow emits the six values in
 * declaration order, so a new property needs a matching position in ToRow.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaKsqldbObject : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string ObjectType { get; init; }
    public string KafkaTopic { get; init; }
    public string ValueFormat { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, ObjectType, KafkaTopic, ValueFormat];
}
