/*
 * Carries one topic's identity, partition layout and per-topic configuration as init-only
 * properties, and ToRow flattens them into a fixed-order array of forty-four values. Identity
 * fields come first, then the three typed counts and flags, then the configuration settings, with
 * Tags last.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaTopic : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string TopicId { get; init; }
    /// <summary>
    /// Only IsInternal, PartitionCount and ReplicationFactor are typed, and all three are nullable;
    /// an unset one enters the row as null.
    /// </summary>
    public bool? IsInternal { get; init; }
    public int? PartitionCount { get; init; }
    public int? ReplicationFactor { get; init; }
    /// <summary>
    /// From here to UncleanLeaderElectionEnable every setting is a string, even numeric or boolean
    /// ones such as RetentionMs or Preallocate. Values therefore pass through without parsing, and
    /// no conversion can fail here.
    /// </summary>
    public string CleanupPolicy { get; init; }
    public string CompressionType { get; init; }
    public string CompressionGzipLevel { get; init; }
    public string CompressionLz4Level { get; init; }
    public string CompressionZstdLevel { get; init; }
    public string DeleteRetentionMs { get; init; }
    public string FileDeleteDelayMs { get; init; }
    public string FlushMessages { get; init; }
    public string FlushMs { get; init; }
    public string FollowerReplicationThrottledReplicas { get; init; }
    public string IndexIntervalBytes { get; init; }
    public string LeaderReplicationThrottledReplicas { get; init; }
    public string LocalRetentionBytes { get; init; }
    public string LocalRetentionMs { get; init; }
    public string MaxCompactionLagMs { get; init; }
    public string MaxMessageBytes { get; init; }
    public string MessageDownconversionEnable { get; init; }
    public string MessageFormatVersion { get; init; }
    public string MessageTimestampAfterMaxMs { get; init; }
    public string MessageTimestampBeforeMaxMs { get; init; }
    public string MessageTimestampDifferenceMaxMs { get; init; }
    public string MessageTimestampType { get; init; }
    public string MinCleanableDirtyRatio { get; init; }
    public string MinCompactionLagMs { get; init; }
    public string MinInsyncReplicas { get; init; }
    public string Preallocate { get; init; }
    public string RemoteLogCopyDisable { get; init; }
    public string RemoteLogDeleteOnDisable { get; init; }
    public string RemoteStorageEnable { get; init; }
    public string RetentionBytes { get; init; }
    public string RetentionMs { get; init; }
    public string SegmentBytes { get; init; }
    public string SegmentIndexBytes { get; init; }
    public string SegmentJitterMs { get; init; }
    public string SegmentMs { get; init; }
    public string UncleanLeaderElectionEnable { get; init; }
    /// <summary>
    /// Tags is also a single string rather than a collection.
    /// </summary>
    public string Tags { get; init; }

    /// <summary>
    /// The row is positional: each element's index is its slot, and the order must mirror the
    /// property list. Inserting a setting mid-list shifts every later position, including Tags at
    /// the end.
    /// </summary>
    public object[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        TopicId,
        IsInternal,
        PartitionCount,
        ReplicationFactor,
        CleanupPolicy,
        CompressionType,
        CompressionGzipLevel,
        CompressionLz4Level,
        CompressionZstdLevel,
        DeleteRetentionMs,
        FileDeleteDelayMs,
        FlushMessages,
        FlushMs,
        FollowerReplicationThrottledReplicas,
        IndexIntervalBytes,
        LeaderReplicationThrottledReplicas,
        LocalRetentionBytes,
        LocalRetentionMs,
        MaxCompactionLagMs,
        MaxMessageBytes,
        MessageDownconversionEnable,
        MessageFormatVersion,
        MessageTimestampAfterMaxMs,
        MessageTimestampBeforeMaxMs,
        MessageTimestampDifferenceMaxMs,
        MessageTimestampType,
        MinCleanableDirtyRatio,
        MinCompactionLagMs,
        MinInsyncReplicas,
        Preallocate,
        RemoteLogCopyDisable,
        RemoteLogDeleteOnDisable,
        RemoteStorageEnable,
        RetentionBytes,
        RetentionMs,
        SegmentBytes,
        SegmentIndexBytes,
        SegmentJitterMs,
        SegmentMs,
        UncleanLeaderElectionEnable,
        Tags
    ];
}
