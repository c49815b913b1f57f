/*
 * Describes one Kafka consumer group, with its parent key, state, members, coordinator and total
 * lag, and writes it out as a ten-column row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka.Entity;

public sealed class KafkaConsumerGroup : IRowable
{
    public required string UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public required string Name { get; init; }
    public string? State { get; init; }
    public string? PartitionAssignor { get; init; }
    public int? MemberCount { get; init; }
    public string? SubscribedTopics { get; init; }
    public int? CoordinatorId { get; init; }
    public string? GroupType { get; init; }
    public long? TotalLag { get; init; }

    /// <summary>
    /// Values go out in declaration order; unset optional fields become null cells, and
    /// SubscribedTopics is already held as a single string.
    /// </summary>
    public object[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        State,
        PartitionAssignor,
        MemberCount,
        SubscribedTopics,
        CoordinatorId,
        GroupType,
        TotalLag
    ];
}
