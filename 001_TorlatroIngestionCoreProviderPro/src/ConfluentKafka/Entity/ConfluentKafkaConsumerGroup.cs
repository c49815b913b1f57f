/*
 * Carries consumer group fields as init-only properties; ToRow emits all eight values positionally
 * in declaration order, so a new property needs a matching slot in ToRow at the same position.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaConsumerGroup : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string State { get; init; }
    public string PartitionAssignor { get; init; }
    public int? MemberCount { get; init; }
    public string SubscribedTopics { get; init; }
    public string CoordinatorId { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, State, PartitionAssignor, MemberCount, SubscribedTopics, CoordinatorId];
}
