/*
 * Describes one Kafka cluster with required identity fields and optional settings, and flattens it
 * into a twelve-column row for output.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka.Entity;

public sealed class KafkaCluster : IRowable
{
    public required string UniqueId { get; init; }
    public required string Name { get; init; }
    public required string ClusterId { get; init; }
    public int? ControllerId { get; init; }
    public int? BrokerCount { get; init; }
    public int? DefaultPartitions { get; init; }
    public int? DefaultReplicationFactor { get; init; }
    public string? LogRetentionHours { get; init; }
    public string? OffsetsRetentionMinutes { get; init; }
    public string? AutoCreateTopics { get; init; }
    public string? MaxMessageBytes { get; init; }

    /// <summary>
    /// The column order is fixed, and the second column is always null, filling the slot where
    /// topic and consumer group rows put ParentKey; moving any value shifts every column after it.
    /// </summary>
    public object[] ToRow() =>
    [
        UniqueId,
        null,
        Name,
        ClusterId,
        ControllerId,
        BrokerCount,
        DefaultPartitions,
        DefaultReplicationFactor,
        LogRetentionHours,
        OffsetsRetentionMinutes,
        AutoCreateTopics,
        MaxMessageBytes
    ];
}
