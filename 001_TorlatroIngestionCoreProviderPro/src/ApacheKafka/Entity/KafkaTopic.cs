/*
 * Describes one Kafka topic with its parent key, partition and replication counts, config values
 * held as strings, and message and under-replicated partition counts, then flattens it into a
 * sixteen-column row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka.Entity;

public sealed class KafkaTopic : IRowable
{
    public required string UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public required string Name { get; init; }
    public int PartitionCount { get; init; }
    public int ReplicationFactor { get; init; }
    public bool IsInternal { get; init; }
    public string? CleanupPolicy { get; init; }
    public string? RetentionMs { get; init; }
    public string? RetentionBytes { get; init; }
    public string? CompressionType { get; init; }
    public int? MinInsyncReplicas { get; init; }
    public string? SegmentBytes { get; init; }
    public string? MaxMessageBytes { get; init; }
    public string? MessageTimestampType { get; init; }
    public long? MessageCount { get; init; }
    public int? UnderReplicatedPartitions { get; init; }

    /// <summary>
    /// IsInternal is written as the text "true" or "false" rather than a boolean, while the counts
    /// stay numbers; PartitionCount and ReplicationFactor are not nullable, so an unset one is
    /// written as 0.
    /// </summary>
    public object[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        PartitionCount,
        ReplicationFactor,
        IsInternal ? "true" : "false",
        CleanupPolicy,
        RetentionMs,
        RetentionBytes,
        CompressionType,
        MinInsyncReplicas,
        SegmentBytes,
        MaxMessageBytes,
        MessageTimestampType,
        MessageCount,
        UnderReplicatedPartitions
    ];
}
