using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka.Entity;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;

/// <summary>
/// Streams Kafka metadata to JSON part-files and returns one
/// (entityName, filePath) tuple per entity, written through
/// JsonTextWriter + JsonSerializer. All metadata comes from one-shot
/// admin-client calls.
/// </summary>
public sealed class KafkaProcessor : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _outPath;
    private IAdminClient? _admin;
    private string _clusterName = null!;
    private string _clusterKey = null!;
    private string? _clusterId;
    private int? _controllerId;
    private int? _brokerCount;

    private static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private static readonly string[] TopicConfigKeys =
    [
        "cleanup.policy", "retention.ms", "retention.bytes", "compression.type",
        "min.insync.replicas", "segment.bytes", "max.message.bytes",
        "message.timestamp.type"
    ];

    // Limits for logged failure lists (above MaxListedFailures the rest
    // become a count) and for the name and attribute values written out.
    internal const int MaxListedFailures = 50;
    internal const int MaxNameLength = 200;
    internal const int MaxAttributeLength = 4000;

    public KafkaProcessor(ILogger logger, string workingFolder)
    {
        _logger = logger;
        _outPath = workingFolder;
    }

    internal static AdminClientConfig BuildConfig(KafkaConnectionOptions opts)
    {
        var config = new AdminClientConfig
        {
            BootstrapServers = opts.BootstrapServers,
            SecurityProtocol = ParseSecurityProtocol(opts.SecurityProtocol)
        };

        // Empty strings are equivalent to "not configured" for every SASL
        // field.
        if (!string.IsNullOrEmpty(opts.SaslMechanism))
            config.SaslMechanism = ParseSaslMechanism(opts.SaslMechanism);
        if (!string.IsNullOrEmpty(opts.SaslUsername))
            config.SaslUsername = opts.SaslUsername;
        if (!string.IsNullOrEmpty(opts.SaslPassword))
            config.SaslPassword = opts.SaslPassword;

        // Accepts either PEM text or a filesystem path per field.
        ApplyPemOrPath(opts.SslCaCertificate,
            pem => config.SslCaPem = pem,
            path => config.SslCaLocation = path);
        ApplyPemOrPath(opts.SslClientCertificate,
            pem => config.SslCertificatePem = pem,
            path => config.SslCertificateLocation = path);
        ApplyPemOrPath(opts.SslClientKey,
            pem => config.SslKeyPem = pem,
            path => config.SslKeyLocation = path);
        // Verification is switched off only when the option is false; otherwise the library
        // default stays in place.
        if (!opts.SslVerifyCertificate)
            config.EnableSslCertificateVerification = false;

        return config;
    }

    internal static void ApplyPemOrPath(
        string? value,
        Action<string> setPem,
        Action<string> setPath)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        // A PEM block always carries this marker; a filesystem path never
        // can, so the discriminator is unambiguous.
        var trimmed = value.Trim();
        if (trimmed.Contains("-----BEGIN", StringComparison.Ordinal))
            setPem(trimmed);
        else
            setPath(trimmed);
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored; null, empty or unknown values all map to
    /// Plaintext.
    /// </summary>
    internal static SecurityProtocol ParseSecurityProtocol(string? value) =>
        (value ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "PLAINTEXT"      => SecurityProtocol.Plaintext,
            "SSL"            => SecurityProtocol.Ssl,
            "SASL_PLAINTEXT" => SecurityProtocol.SaslPlaintext,
            "SASL_SSL"       => SecurityProtocol.SaslSsl,
            _                => SecurityProtocol.Plaintext
        };

    /// <summary>
    /// Caller must pass a non-null value; BuildConfig only calls this after checking for null or
    /// empty.
    /// </summary>
    internal static SaslMechanism ParseSaslMechanism(string value) =>
        value.Trim().ToUpperInvariant() switch
        {
            "PLAIN"         => SaslMechanism.Plain,
            "SCRAM-SHA-256" => SaslMechanism.ScramSha256,
            "SCRAM-SHA-512" => SaslMechanism.ScramSha512,
            "GSSAPI"        => SaslMechanism.Gssapi,
            "OAUTHBEARER"   => SaslMechanism.OAuthBearer,
            _               => SaslMechanism.Plain
        };

    public async Task TestConnection(KafkaConnectionOptions opts, CancellationToken ct)
    {
        using var admin = new AdminClientBuilder(BuildConfig(opts)).Build();
        // GetMetadata is synchronous, so it runs on the thread pool to keep the caller's await
        // non-blocking; the token only stops a run that has not yet started.
        await Task.Run(() =>
        {
            // GetMetadata with no topic filter proves the bootstrap servers
            // are reachable.
            var metadata = admin.GetMetadata(MetadataTimeout);
            if (metadata.Brokers.Count == 0)
            {
                throw new InvalidOperationException(
                    "Kafka returned no brokers — check bootstrap.servers / security settings");
            }
        }, ct);
    }

    public async Task<IReadOnlyCollection<(string EntityName, string FilePath)>> Process(
        KafkaConnectionOptions opts, KafkaSettings settings)
    {
        // The client is kept in a field so the helper methods can share it; Dispose releases it.
        _admin = new AdminClientBuilder(BuildConfig(opts)).Build();
        var result = new List<(string, string)>();

        // Checked before any key is built, since _clusterName prefixes every UniqueId written
        // below.
        if (string.IsNullOrWhiteSpace(opts.ClusterName))
        {
            throw new InvalidOperationException(
                "Cluster Name is required: every object key is prefixed with it, " +
                "so it must be an explicit, stable value rather than something " +
                "inferred. Set it on the connection, choose a durable label " +
                "(e.g. \"prod-eu-kafka\"), and reuse the same value after a " +
                "cluster rebuild or migration so existing objects keep their history.");
        }
        _clusterName = opts.ClusterName.Trim();
        // Example: a cluster named "prod" gets the key "prod|#|cl", and its topic "orders" gets
        // "prod|orders|#|tp".
        _clusterKey = $"{_clusterName}|#|cl";

        // The broker-reported cluster id is not the key source — it is
        // captured for the object's properties only.
        _clusterId = await TryDescribeClusterId();

        var metadata = _admin.GetMetadata(MetadataTimeout);
        _logger.LogInformation(
            "Scanning Kafka cluster {ClusterName} (keys are prefixed with this); broker-reported cluster id: {ClusterId}",
            _clusterName, _clusterId ?? "<unavailable>");

        // Cluster-wide defaults are resolved once from a single broker's
        // config.
        var brokerDefaults = await TryFetchBrokerDefaults(metadata);

        var cluster = new KafkaCluster
        {
            UniqueId = _clusterKey,
            Name = TruncateName(_clusterName),
            ClusterId = _clusterId,
            ControllerId = _controllerId ?? ExtractControllerId(metadata),
            BrokerCount = _brokerCount ?? metadata.Brokers.Count,
            DefaultPartitions = ParseNullableInt(brokerDefaults.GetValueOrDefault("num.partitions")),
            DefaultReplicationFactor = ParseNullableInt(brokerDefaults.GetValueOrDefault("default.replication.factor")),
            LogRetentionHours = brokerDefaults.GetValueOrDefault("log.retention.hours"),
            OffsetsRetentionMinutes = brokerDefaults.GetValueOrDefault("offsets.retention.minutes"),
            AutoCreateTopics = brokerDefaults.GetValueOrDefault("auto.create.topics.enable"),
            MaxMessageBytes = brokerDefaults.GetValueOrDefault("message.max.bytes")
        };
        result.Add(SaveEntity([cluster.ToRow()], KafkaEntityKey.Cluster));

        var topicFilter = string.IsNullOrWhiteSpace(settings.TopicFilter)
            ? null
            : TenantPattern.Compile(settings.TopicFilter, RegexOptions.None);

        var knownTopics = new HashSet<string>(StringComparer.Ordinal);
        var topicRows = new List<object[]>();

        // Topics whose metadata carries an error are dropped here, so they get neither a row nor a
        // message count.
        var topics = metadata.Topics
            .Where(t => t.Error.Code == ErrorCode.NoError)
            .OrderBy(t => t.Topic, StringComparer.Ordinal)
            .ToList();

        // Same include rules as the loop below; the two must stay in step or counts would be
        // fetched for topics that never get a row, or missed for ones that do.
        var wanted = topics
            .Select(t => t.Topic)
            .Where(name => (settings.IncludeInternal || !name.StartsWith("_", StringComparison.Ordinal)) &&
                           (topicFilter == null || topicFilter.IsMatch(name)))
            .ToHashSet(StringComparer.Ordinal);

        // One batched round-trip per side for the whole cluster. A failure
        // here degrades only the per-topic message count, never the topic rows.
        var messageCounts = await TryCountRetainedMessages(topics, wanted);

        foreach (var topic in topics)
        {
            if (settings.IncludeInternal == false && topic.Topic.StartsWith("_", StringComparison.Ordinal))
                continue;
            if (topicFilter != null && !topicFilter.IsMatch(topic.Topic))
                continue;

            // Only topics written as rows are recorded, so group subscriptions and lineage edges
            // never point at a topic key that has no row.
            knownTopics.Add(topic.Topic);

            var configs = await FetchTopicConfigs(topic.Topic);
            // Taken from the first partition only; partitions with a different replica count are
            // not reflected here.
            var replicas = topic.Partitions.Count > 0
                ? topic.Partitions[0].Replicas.Length
                : 0;
            // A partition counts when fewer replicas are in sync than assigned, e.g. 2 of 3 in
            // sync adds one.
            var underReplicated = topic.Partitions.Count(p =>
                p.InSyncReplicas.Length < p.Replicas.Length);

            var row = new KafkaTopic
            {
                UniqueId = $"{_clusterName}|{topic.Topic}|#|tp",
                ParentKey = _clusterKey,
                Name = TruncateName(topic.Topic),
                PartitionCount = topic.Partitions.Count,
                ReplicationFactor = replicas,
                IsInternal = topic.Topic.StartsWith("__", StringComparison.Ordinal),
                CleanupPolicy = configs.GetValueOrDefault("cleanup.policy"),
                RetentionMs = configs.GetValueOrDefault("retention.ms"),
                RetentionBytes = configs.GetValueOrDefault("retention.bytes"),
                CompressionType = configs.GetValueOrDefault("compression.type"),
                MinInsyncReplicas = ParseNullableInt(configs.GetValueOrDefault("min.insync.replicas")),
                SegmentBytes = configs.GetValueOrDefault("segment.bytes"),
                MaxMessageBytes = configs.GetValueOrDefault("max.message.bytes"),
                MessageTimestampType = configs.GetValueOrDefault("message.timestamp.type"),
                MessageCount = messageCounts.TryGetValue(topic.Topic, out var messageCount) ? messageCount : null,
                UnderReplicatedPartitions = underReplicated
            };
            topicRows.Add(row.ToRow());
        }

        result.Add(SaveEntity(topicRows, KafkaEntityKey.Topic));
        _logger.LogInformation("Topics: {Count}", topicRows.Count);

        // Runs after the topic loop because it needs the complete knownTopics set and the head
        // offsets cached by TryCountRetainedMessages.
        var (groupRows, relationRows) = await ScanConsumerGroups(knownTopics);
        result.Add(SaveEntity(groupRows, KafkaEntityKey.ConsumerGroup));
        result.Add(SaveEntity(relationRows, KafkaEntityKey.Relation));
        _logger.LogInformation("Consumer Groups: {Groups}, Relations: {Relations}",
            groupRows.Count, relationRows.Count);

        return result;
    }

    private async Task<Dictionary<string, string>> FetchTopicConfigs(string topicName)
    {
        var configs = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var resource = new ConfigResource
            {
                Type = ResourceType.Topic,
                Name = topicName
            };
            // One request per topic; a failure leaves that topic's config columns empty instead of
            // aborting the scan.
            var results = await _admin!.DescribeConfigsAsync(new[] { resource });
            foreach (var describe in results)
            {
                foreach (var entry in describe.Entries)
                {
                    // Only the keys in TopicConfigKeys are kept, and entries with no value are
                    // skipped.
                    if (entry.Value?.Value != null && TopicConfigKeys.Contains(entry.Key))
                        configs[entry.Key] = entry.Value.Value;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Config for {Topic} failed: {Message}", topicName, ex.Message);
        }
        return configs;
    }

    /// <summary>
    /// Lists and describes the consumer groups, keeping whatever partial data
    /// the brokers returned and logging the groups that could not be read,
    /// then writes one row per group and one lineage edge per subscribed topic.
    /// </summary>
    private async Task<(List<object[]> GroupRows, List<object[]> RelationRows)> ScanConsumerGroups(
        HashSet<string> knownTopics)
    {
        var groupRows = new List<object[]>();
        var relationRows = new List<object[]>();

        // Dedup across groups: many groups consume the same topic, and an
        // identical lineage edge must be written only once across the whole
        // run. Keyed by (fromObjectKey,toObjectKey) value tuple.
        var seenRelations = new HashSet<(string From, string To)>();

        List<string> groupIds;
        try
        {
            var (listed, failed) = await ListConsumerGroups(_admin!);
            groupIds = listed;
            if (failed.Count > 0)
            {
                _logger.LogWarning(
                    "List consumer groups: {Errors} broker(s) failed to list their groups, so the groups they coordinate are missing from this scan ({Kept} listed by the others are kept): {Reasons}",
                    failed.Count, groupIds.Count,
                    string.Join("; ", failed.Select(e => $"{e.Code}: {e.Reason}")));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("List consumer groups failed: {Message}", ex.Message);
            return (groupRows, relationRows);
        }
        // Nothing to describe; the describe call is skipped for an empty id list.
        if (groupIds.Count == 0)
            return (groupRows, relationRows);

        List<ConsumerGroupDescription> descriptions;
        try
        {
            var (described, undescribed) = await DescribeConsumerGroups(_admin!, groupIds);
            descriptions = described;
            if (undescribed.Count > 0)
                ReportUndescribedGroups(undescribed, groupIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Describe consumer groups failed: {Message}", ex.Message);
            return (groupRows, relationRows);
        }

        foreach (var desc in descriptions)
        {
            var groupId = desc.GroupId;
            var groupKey = $"{_clusterName}|{groupId}|#|cg";

            // Union of topics this group subscribes to: the partitions any
            // member is assigned, plus the topics with committed offsets.
            // Neither alone covers the other (an idle group has committed
            // offsets but no members), so both sources are needed. Ordinal
            // ordering keeps output deterministic across runs.
            var subscribed = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var member in desc.Members)
            {
                foreach (var tp in member.Assignment.TopicPartitions)
                    subscribed.Add(tp.Topic);
            }

            // One request per group, so a failure only drops that group's committed-offset topics
            // and lag.
            var committedOffsets = await TryGetCommittedOffsets(groupId);
            foreach (var committed in committedOffsets)
                subscribed.Add(committed.Topic);

            // Topics outside this scan (filtered, internal or erroring) are dropped, keeping edges
            // to topic rows that exist.
            var knownSubscribed = subscribed
                .Where(knownTopics.Contains)
                .ToList();

            var group = new KafkaConsumerGroup
            {
                UniqueId = groupKey,
                ParentKey = _clusterKey,
                Name = TruncateName(groupId),
                State = desc.State.ToString(),
                PartitionAssignor = desc.PartitionAssignor,
                MemberCount = desc.Members.Count,
                SubscribedTopics = TruncateAttribute(knownSubscribed.Count > 0
                    ? string.Join(", ", knownSubscribed)
                    : null),
                CoordinatorId = desc.Coordinator?.Id,
                GroupType = FormatGroupType(desc.GroupType),
                TotalLag = TryComputeLag(committedOffsets)
            };
            groupRows.Add(group.ToRow());

            foreach (var known in knownSubscribed)
            {
                var topicKey = $"{_clusterName}|{known}|#|tp";
                // Add returns false for a pair already written by an earlier group, so that edge
                // is skipped.
                if (!seenRelations.Add((topicKey, groupKey)))
                    continue;

                relationRows.Add(new KafkaRelationEntity
                {
                    FromObjectKey = topicKey,
                    ToObjectKey = groupKey
                }.ToRow());
            }
        }

        return (groupRows, relationRows);
    }

    /// <summary>
    /// Lists the consumer group ids. When some coordinators fail, the groups
    /// the others did list are kept and the errors are returned alongside.
    /// </summary>
    internal static async Task<(List<string> Groups, List<Error> Failures)> ListConsumerGroups(IAdminClient admin)
    {
        try
        {
            var listing = await admin.ListConsumerGroupsAsync(new ListConsumerGroupsOptions
            {
                RequestTimeout = RequestTimeout
            });
            // On full success there are no failures to report.
            return (listing.Valid.Select(g => g.GroupId).ToList(), []);
        }
        catch (ListConsumerGroupsException ex)
        {
            // Partial results travel on the exception; null collections are treated as empty.
            return (
                (ex.Results.Valid ?? []).Select(g => g.GroupId).ToList(),
                (ex.Results.Errors ?? []).ToList());
        }
    }

    /// <summary>
    /// Same approach as <see cref="ListConsumerGroups"/>, per group: the groups that
    /// <i>were</i> described are kept, and the groups whose description carries an
    /// error are returned separately.
    /// </summary>
    internal static async Task<(List<ConsumerGroupDescription> Described, List<ConsumerGroupDescription> Failed)>
        DescribeConsumerGroups(IAdminClient admin, IReadOnlyCollection<string> groupIds)
    {
        List<ConsumerGroupDescription> all;
        try
        {
            var descriptions = await admin.DescribeConsumerGroupsAsync(groupIds, new DescribeConsumerGroupsOptions
            {
                RequestTimeout = RequestTimeout
            });
            all = descriptions.ConsumerGroupDescriptions;
        }
        catch (DescribeConsumerGroupsException ex)
        {
            // Descriptions carried by the exception are still used; a null list becomes empty.
            all = ex.Results.ConsumerGroupDescriptions ?? [];
        }

        var described = new List<ConsumerGroupDescription>();
        var failed = new List<ConsumerGroupDescription>();
        foreach (var desc in all)
        {
            // A description can come back with its own error even when the call as a whole
            // succeeds, so each one is sorted individually.
            if (desc.Error is { IsError: true })
                failed.Add(desc);
            else
                described.Add(desc);
        }
        return (described, failed);
    }

    private void ReportUndescribedGroups(IReadOnlyCollection<ConsumerGroupDescription> failed, int total)
    {
        var hints = new List<string>();
        // Hints are added only for the error codes actually present, so the log line names just
        // the grants that apply.
        if (failed.Any(f => f.Error.Code == ErrorCode.GroupAuthorizationFailed))
            hints.Add("GroupAuthorizationFailed: grant the scanner principal Describe on the group");
        if (failed.Any(f => f.Error.Code == ErrorCode.TopicAuthorizationFailed))
            hints.Add("TopicAuthorizationFailed: a KIP-848 consumer-protocol group is assigned a " +
                      "topic the scanner principal may not Describe; grant Describe on that topic");

        _logger.LogWarning(
            "Consumer groups: {Failed} of {Total} could not be described and are missing from this scan, together with their lineage edges: {Groups}. {Hints}",
            failed.Count, total,
            FormatFailures(failed.Select(f => (f.GroupId, f.Error.Code))),
            string.Join(". ", hints));
    }

    internal static string FormatFailures(IEnumerable<(string Name, ErrorCode Code)> failures)
    {
        var all = failures.ToList();
        var listed = string.Join(", ", all
            .Take(MaxListedFailures)
            .Select(f => $"{f.Name} ({f.Code})"));
        // Example: with 53 failures, the first 50 are listed followed by "and 3 more".
        if (all.Count <= MaxListedFailures)
            return listed;
        return $"{listed} and {all.Count - MaxListedFailures} more";
    }

    /// <summary>
    /// Best-effort so that a topic the stats query could not be issued for (e.g.
    /// because of missing Describe ACLs) still produces a topic row, just without
    /// a message count. A single ListOffsets per side carries the whole cluster,
    /// and a per-topic failure is confined to that topic's count.
    /// </summary>
    private async Task<Dictionary<string, long>> TryCountRetainedMessages(
        IEnumerable<TopicMetadata> topics,
        IReadOnlySet<string> wanted)
    {
        var partitions = new List<TopicPartition>();
        foreach (var topic in topics)
        {
            if (!wanted.Contains(topic.Topic))
                continue;

            foreach (var partition in topic.Partitions)
                partitions.Add(new TopicPartition(topic.Topic, new Partition(partition.PartitionId)));
        }

        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // No wanted partitions means no ListOffsets call at all.
        if (partitions.Count == 0)
            return counts;

        try
        {
            // Earliest and latest are two separate requests; a partition answered by only one of
            // them is treated as unreadable below.
            var (earliest, earliestFailed) = await ListOffsets(_admin!, partitions, OffsetSpec.Earliest());
            var (latest, latestFailed) = await ListOffsets(_admin!, partitions, OffsetSpec.Latest());

            // Cached because TryComputeLag subtracts committed group offsets
            // from these same head offsets.
            foreach (var (tp, offset) in latest)
                _latestOffsets[tp] = offset;

            // A partition the head-offset call could not answer is unknown to
            // TryComputeLag rather than caught up.
            foreach (var tp in partitions.Where(tp => !latest.ContainsKey(tp)))
                _headUnavailable.Add(tp);

            // One unreadable partition makes the whole topic uncounted, since a partial sum would
            // understate it.
            var unreadable = partitions.Where(tp => !earliest.ContainsKey(tp) || !latest.ContainsKey(tp))
                .Select(tp => tp.Topic)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var tp in partitions)
            {
                if (unreadable.Contains(tp.Topic))
                    continue;

                // Count is head minus start per partition, summed per topic; e.g. offsets 100..250
                // add 150. Clamped at zero against inconsistent answers.
                counts[tp.Topic] = counts.GetValueOrDefault(tp.Topic) + Math.Max(0, latest[tp] - earliest[tp]);
            }

            if (unreadable.Count > 0)
            {
                // Keyed by topic, not partition: several partitions of one topic may fail,
                // and the useful statement is which topics came out uncounted and why.
                var codes = earliestFailed.Concat(latestFailed)
                    .GroupBy(f => f.Topic, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().Error.Code);
                _logger.LogWarning(
                    "Retained-message counts: {Count} topic(s) had partitions that did not answer ListOffsets, so they have no message count this scan and lag over them is unknown (every other topic is counted): {Topics}",
                    unreadable.Count,
                    FormatFailures(unreadable
                        .Order(StringComparer.Ordinal)
                        .Select(t => (t, codes.GetValueOrDefault(t, ErrorCode.Unknown)))));
            }
        }
        catch (Exception ex)
        {
            // A thrown failure leaves counts holding whatever was summed before it; the topic rows
            // do not depend on this.
            _logger.LogDebug("Retained-message counts unavailable: {Message}", ex.Message);
        }

        return counts;
    }

    /// <returns>
    /// The readable (partition, offset) pairs and the per-partition failures. When the
    /// call throws, the partial results carried by the exception are used instead.
    /// </returns>
    internal static async Task<(Dictionary<TopicPartition, long> Offsets,
                                List<TopicPartitionOffsetError> Failures)>
        ListOffsets(IAdminClient admin, IEnumerable<TopicPartition> partitions, OffsetSpec spec)
    {
        var specs = partitions
            .Select(tp => new TopicPartitionOffsetSpec { TopicPartition = tp, OffsetSpec = spec })
            .ToList();

        List<ListOffsetsResultInfo> resultInfos;
        try
        {
            var result = await admin.ListOffsetsAsync(specs, new ListOffsetsOptions
            {
                RequestTimeout = RequestTimeout
            });
            resultInfos = result.ResultInfos;
        }
        catch (ListOffsetsException ex)
        {
            // Partial results on the exception are kept; null becomes empty.
            resultInfos = ex.Result.ResultInfos ?? [];
        }

        var offsets = new Dictionary<TopicPartition, long>();
        var failures = new List<TopicPartitionOffsetError>();
        foreach (var info in resultInfos)
        {
            if (info.TopicPartitionOffsetError.Error is { IsError: true })
                failures.Add(info.TopicPartitionOffsetError);
            else
                offsets[info.TopicPartitionOffsetError.TopicPartition] = info.TopicPartitionOffsetError.Offset.Value;
        }
        return (offsets, failures);
    }

    private async Task<Dictionary<string, string>> TryFetchBrokerDefaults(Confluent.Kafka.Metadata metadata)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var brokerId = _controllerId ?? ExtractControllerId(metadata);
        // A negative or missing controller id falls back to the first listed broker; with no
        // brokers there is nothing to ask.
        if (brokerId == null || brokerId < 0)
            brokerId = metadata.Brokers.Count > 0 ? metadata.Brokers[0].BrokerId : null;
        if (brokerId == null)
            return values;

        try
        {
            var resource = new ConfigResource
            {
                Type = ResourceType.Broker,
                Name = brokerId.ToString()!
            };
            var results = await _admin!.DescribeConfigsAsync(new[] { resource }, new DescribeConfigsOptions
            {
                RequestTimeout = RequestTimeout
            });
            string[] defaultKeys =
            [
                "num.partitions", "default.replication.factor", "log.retention.hours",
                "offsets.retention.minutes", "auto.create.topics.enable",
                "message.max.bytes"
            ];
            foreach (var describe in results)
            {
                foreach (var key in defaultKeys)
                {
                    // Blank values are skipped, so the matching cluster fields stay null.
                    if (describe.Entries.TryGetValue(key, out var entry) &&
                        !string.IsNullOrWhiteSpace(entry.Value))
                        values[key] = entry.Value;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Broker defaults unavailable: {Message}", ex.Message);
        }
        return values;
    }

    private async Task<List<TopicPartitionOffset>> TryGetCommittedOffsets(string groupId)
    {
        var committed = new List<TopicPartitionOffset>();
        try
        {
            var request = new[]
            {
                new ConsumerGroupTopicPartitions(groupId, null)
            };
            var results = await _admin!.ListConsumerGroupOffsetsAsync(request, new ListConsumerGroupOffsetsOptions
            {
                RequestTimeout = RequestTimeout
            });
            foreach (var result in results)
            {
                foreach (var partition in result.Partitions)
                {
                    // A negative offset means no commit on that partition;
                    // it is not a real position and must not feed the lag math.
                    if (partition.Offset.Value >= 0)
                        committed.Add(new TopicPartitionOffset(partition.TopicPartition, partition.Offset));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Committed offsets unavailable for group {GroupId}, falling back to member assignments only: {Message}", groupId, ex.Message);
        }
        return committed;
    }

    // Head offsets per partition, filled by TryCountRetainedMessages and read by
    // TryComputeLag.
    private readonly Dictionary<TopicPartition, long> _latestOffsets = new();

    /// <summary>
    /// Partitions whose head offset could not be read (see the ListOffsets failures
    /// captured in TryCountRetainedMessages). A group with committed offsets over any
    /// of them gets an unknown lag rather than a computed one.
    /// </summary>
    private readonly HashSet<TopicPartition> _headUnavailable = new();

    /// <returns>
    /// <c>null</c> rather than <c>0</c> when no committed partition could be measured:
    /// a group that committed offsets over topics whose offset query timed out would
    /// otherwise get the same <c>0</c> it gets when it is genuinely caught up.
    /// Each gap is clamped to zero so a stale head offset does not produce a
    /// negative backlog.
    /// </returns>
    private long? TryComputeLag(IEnumerable<TopicPartitionOffset> committed)
    {
        long totalLag = 0;
        var measured = false;
        foreach (var pair in committed)
        {
            // Any committed partition whose head is unknown makes the whole total unknown, since a
            // partial sum would understate the backlog.
            if (_headUnavailable.Contains(pair.TopicPartition))
                return null;

            // Partitions outside the counted topics have no cached head and are left out of the
            // total, not counted as zero.
            if (_latestOffsets.TryGetValue(pair.TopicPartition, out var latest))
            {
                measured = true;
                // Example: head 500 and committed 420 add 80 to the total.
                totalLag += Math.Max(0, latest - pair.Offset.Value);
            }
        }
        if (!measured)
            return null;
        return totalLag;
    }

    private static int? ExtractControllerId(Confluent.Kafka.Metadata metadata)
    {
        // A negative OriginatingBrokerId is treated as "not determined".
        return metadata.OriginatingBrokerId >= 0 ? metadata.OriginatingBrokerId : null;
    }

    private static int? ParseNullableInt(string? value)
    {
        // Null, non-numeric or out-of-range text yields null.
        return int.TryParse(value, out var n) ? n : null;
    }

    private async Task<string?> TryDescribeClusterId()
    {
        try
        {
            var description = await _admin!.DescribeClusterAsync(new DescribeClusterOptions
            {
                RequestTimeout = RequestTimeout
            });
            // Either field stays null when the response omits it, so the metadata fallbacks in
            // Process apply.
            _controllerId = description.Controller?.Id;
            _brokerCount = description.Nodes?.Count;
            // A blank id is stored as null so the log line shows "<unavailable>".
            return string.IsNullOrWhiteSpace(description.ClusterId) ? null : description.ClusterId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "DescribeCluster failed ({Message}) -- cluster id, controller and broker count are unavailable. Grant the scanner principal Describe on the Cluster resource.",
                ex.Message);
            return null;
        }
    }

    internal static string? FormatGroupType(ConsumerGroupType groupType) =>
        groupType == ConsumerGroupType.Unknown ? null : groupType.ToString().ToLowerInvariant();

    /// <summary>
    /// Cuts to the first MaxNameLength characters, e.g. a 250-character name keeps 200.
    /// </summary>
    internal static string TruncateName(string name) =>
        name.Length <= MaxNameLength ? name : name[..MaxNameLength];

    internal static string? TruncateAttribute(string? value) =>
        value is { Length: > MaxAttributeLength } ? value[..MaxAttributeLength] : value;

    private (string EntityName, string FilePath) SaveEntity(List<object[]> rows, KafkaEntityKey entityKey)
    {
        // One file per entity, named from the entity key with a .json extension; a file from an
        // earlier run is overwritten.
        var fileName = Path.ChangeExtension(Path.Combine(_outPath, entityKey.Name), "json");
        // The using declarations close the writer and file before the path is returned, so the
        // file is complete when the caller reads it.
        using var file = File.CreateText(fileName);
        using var writer = new JsonTextWriter(file) { Formatting = Formatting.Indented };
        var ser = new JsonSerializer();
        ser.Serialize(writer, rows);

        return (entityKey.Name, fileName);
    }

    public void Dispose()
    {
        _admin?.Dispose();
        _admin = null;
    }
}
