/*
 * Process first resolves the cluster id and records the cluster row. It then scans topics, which
 * fills the topic-name set that every later scan checks before it links anything. Each optional
 * scan then runs inside Section, so one failure is logged and does not stop the rest. All scans
 * append rows to one list per entity key. AddDependency removes duplicate edges through a shared
 * set. At the end every list is written as a JSON file under the output folder. The row lists and
 * both sets live in fields and are never cleared, so they gather everything for the run that fills
 * them.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

/// <summary>
/// Reads the cluster, topics and consumer groups from Kafka REST v3, subjects from Schema
/// Registry, connectors from the Confluent Cloud API, streams and tables from ksqlDB and
/// statements from Flink, and returns one (entityName, filePath) tuple per entity key. A section
/// whose API is not configured is skipped and its file is written empty.
/// </summary>
public sealed class ConfluentKafkaProcessor
{
    /// <summary>
    /// The Confluent Cloud control plane has one fixed address.
    /// </summary>
    private const string CloudApi = "https://api.confluent.cloud";

    private readonly ILogger _logger;
    private readonly HttpClient _http;
    private readonly ConfluentKafkaConnectionOptions _options;
    /// <summary>
    /// Only SaveEntity reads this, through the null-forgiving operator. Process therefore needs a
    /// real folder, because Path.Combine throws on a null first part.
    /// </summary>
    private readonly string? _outPath;

    /// <summary>
    /// Every key in Items gets a list up front. A skipped or empty scan still yields a file, and
    /// Add can index any key without a lookup miss.
    /// </summary>
    private readonly Dictionary<ConfluentKafkaEntityKey, List<object[]>> _rows =
        ConfluentKafkaEntityKey.Items.ToDictionary(k => k, _ => new List<object[]>());
    /// <summary>
    /// Holds the edges already written as ordered (from, to) pairs. Direction matters here: (a, b)
    /// and (b, a) are two different edges.
    /// </summary>
    private readonly HashSet<(string From, string To)> _seenDependencies = [];
    /// <summary>
    /// Holds the topic names found by ScanTopics. Later scans link only to names in this set, so
    /// topics must be scanned before them. The ordinal comparer treats "Orders" and "orders" as
    /// different topics.
    /// </summary>
    private readonly HashSet<string> _knownTopics = new(StringComparer.Ordinal);
    /// <summary>
    /// Process assigns both fields before any scan builds keys from them. TestConnection never
    /// reads them.
    /// </summary>
    private string _clusterName = null!;
    private string _clusterKey = null!;

    /// <summary>
    /// Group 1 captures the INSERT INTO target and group 2 the CREATE TABLE name of a CREATE TABLE
    /// … AS SELECT. The lazy [^;]*? keeps a CTAS match inside one statement. Every pattern here has
    /// a one-second timeout, which throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex FlinkSinkPattern = new(@"\bINSERT\s+INTO\s+([`\w.\-]+)|\bCREATE\s+TABLE\s+([`\w.\-]+)[^;]*?\bAS\s+SELECT\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Captures a name after FROM or JOIN. "FROM (SELECT … FROM src)" does not match at the
    /// parenthesis, but the inner "FROM src" does, so src counts as a source.
    /// </summary>
    private static readonly Regex FlinkSourcePattern = new(@"\b(?:FROM|JOIN)\s+([`\w.\-]+)",
        RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Group 1 is the label, group 2 the type (a map&lt;…&gt; or a dotted name) and group 3 the
    /// field name. For example, "repeated string tags = 4;" gives repeated, string and tags.
    /// </summary>
    private static readonly Regex ProtobufField = new(@"^\s*(optional|repeated|required)?\s*(map<[^>]+>|[\w.]+)\s+(\w+)\s*=\s*\d+",
        RegexOptions.None, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Matches the line that opens a message and captures its name. For example, "message Address
    /// {" gives Address.
    /// </summary>
    private static readonly Regex ProtobufMessage = new(@"^\s*message\s+(\w+)\s*\{", RegexOptions.None, TimeSpan.FromSeconds(1));

    public ConfluentKafkaProcessor(ILogger logger, HttpClient http, ConfluentKafkaConnectionOptions options, string? outPath)
    {
        _logger = logger;
        _http = http;
        _options = options;
        _outPath = outPath;
    }

    /// <summary>
    /// Succeeds when the cluster endpoint answers and lists the configured cluster, or any cluster
    /// if none is configured. Schema Registry, connectors, ksqlDB and Flink are not checked.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        await GetClusterId(ct);
    }

    public async Task<IReadOnlyCollection<(string EntityName, string FilePath)>> Process(CancellationToken ct)
    {
        // GetClusterId runs the SSRF check on the cluster URL before its first request.
        var clusterId = await GetClusterId(ct);
        // A blank ClusterName falls back to the cluster id. A set name is trimmed, so " prod "
        // becomes "prod" in every key.
        _clusterName = string.IsNullOrWhiteSpace(_options.ClusterName) ? clusterId : _options.ClusterName.Trim();
        // With a single part this gives "prod|#|" followed by the cluster's short name. Every
        // other row uses this as its ParentKey.
        _clusterKey = Key(ConfluentKafkaEntityKey.Cluster, _clusterName);
        Add(ConfluentKafkaEntityKey.Cluster, new ConfluentKafkaCluster
        {
            UniqueId = _clusterKey,
            Name = _clusterName,
            ClusterId = clusterId,
            EnvironmentId = _options.EnvironmentId
        });

        var clusterUrl = $"{ClusterBase}/kafka/v3/clusters/{clusterId}";
        // Topics run outside Section, so a failure here ends Process. They must also come first,
        // because the later scans link only to topics already in _knownTopics.
        await ScanTopics(clusterUrl, ct);
        await Section("consumer groups", () => ScanConsumerGroups(clusterUrl, ct));

        // An optional section runs only when all of its settings are non-blank. Otherwise its
        // lists stay empty and SaveEntity still writes their files.
        if (IsSet(_options.SchemaApi, _options.SchemaApiKey))
            await Section("Schema Registry", () => ScanSchemas(ct));
        if (IsSet(_options.CloudApiKey, _options.EnvironmentId))
            await Section("connectors", () => ScanConnectors(clusterId, ct));
        if (IsSet(_options.KsqldbApi, _options.KsqldbApiKey))
            await Section("ksqlDB", () => ScanKsqldb(ct));
        // Flink needs four settings, including the same EnvironmentId that connectors use.
        if (IsSet(_options.FlinkRestBase, _options.FlinkApiKey, _options.FlinkOrganizationId, _options.EnvironmentId))
            await Section("Flink", () => ScanFlink(ct));

        _logger.LogInformation("Confluent cluster {ClusterName}: {Counts}", _clusterName,
            string.Join(", ", _rows.Select(r => $"{r.Key.ShortName}={r.Value.Count}")));
        // Files are written in order of the key's Value. An entity with no rows is written as
        // "[]".
        return _rows.OrderBy(r => r.Key.Value).Select(r => SaveEntity(r.Value, r.Key)).ToList();
    }

    private string ClusterBase => ConfiguredUrl.WithHttpsDefault(_options.ClusterApi);

    /// <summary>
    /// Builds a new Basic header from the cluster key and secret on each read.
    /// </summary>
    private AuthenticationHeaderValue ClusterAuth => Basic(_options.ClusterApiKey, _options.ClusterApiSecret);

    /// <summary>
    /// The configured cluster id, or the first cluster the REST endpoint lists.
    /// </summary>
    private async Task<string> GetClusterId(CancellationToken ct)
    {
        // The URL is checked once, here. The topic and consumer-group scans in Process call it
        // only after this succeeds.
        await SsrfGuard.ValidateAsync(ClusterBase, ct);
        var clusters = await GetPages($"{ClusterBase}/kafka/v3/clusters", ClusterAuth, ct);
        var ids = clusters.Select(c => (string?)c["cluster_id"]).ToList();
        if (!string.IsNullOrWhiteSpace(_options.ClusterId))
        {
            // The configured id must appear in the listing, compared with default string equality.
            // An id that differs only in case is treated as absent and throws.
            return ids.Contains(_options.ClusterId)
                ? _options.ClusterId
                : throw new InvalidOperationException($"Cluster {_options.ClusterId} is not served by {ClusterBase}.");
        }

        // With no id configured, the first listed cluster is taken. An empty listing throws.
        return ids.FirstOrDefault() ?? throw new InvalidOperationException($"{ClusterBase} lists no Kafka cluster.");
    }

    private async Task ScanTopics(string clusterUrl, CancellationToken ct)
    {
        // Each topic costs one more paged request for its configs, so the number of requests grows
        // with the topic count.
        foreach (var topic in await GetPages($"{clusterUrl}/topics", ClusterAuth, ct))
        {
            var name = (string)topic["topic_name"]!;
            _knownTopics.Add(name);

            // A config whose value is null maps to null. A repeated config name makes ToDictionary
            // throw an ArgumentException, which Section does not catch.
            var configs = (await GetPages($"{clusterUrl}/topics/{Uri.EscapeDataString(name)}/configs", ClusterAuth, ct))
                .ToDictionary(c => (string)c["name"]!, c => (string?)c["value"]);
            // Returns null for a setting the broker did not list, so an absent config becomes a
            // null column rather than an error.
            string C(string key) => configs.GetValueOrDefault(key);

            // The topic's UniqueId is built from the same parts as TopicKey(name). Dependency
            // edges from the other scans therefore point at this row.
            Add(ConfluentKafkaEntityKey.Topic, new ConfluentKafkaTopic
            {
                UniqueId = Key(ConfluentKafkaEntityKey.Topic, _clusterName, name),
                ParentKey = _clusterKey,
                Name = name,
                TopicId = (string?)topic["topic_id"],
                IsInternal = (bool?)topic["is_internal"],
                PartitionCount = (int?)topic["partitions_count"],
                ReplicationFactor = (int?)topic["replication_factor"],
                CleanupPolicy = C("cleanup.policy"),
                CompressionType = C("compression.type"),
                CompressionGzipLevel = C("compression.gzip.level"),
                CompressionLz4Level = C("compression.lz4.level"),
                CompressionZstdLevel = C("compression.zstd.level"),
                DeleteRetentionMs = C("delete.retention.ms"),
                FileDeleteDelayMs = C("file.delete.delay.ms"),
                FlushMessages = C("flush.messages"),
                FlushMs = C("flush.ms"),
                FollowerReplicationThrottledReplicas = C("follower.replication.throttled.replicas"),
                IndexIntervalBytes = C("index.interval.bytes"),
                LeaderReplicationThrottledReplicas = C("leader.replication.throttled.replicas"),
                LocalRetentionBytes = C("local.retention.bytes"),
                LocalRetentionMs = C("local.retention.ms"),
                MaxCompactionLagMs = C("max.compaction.lag.ms"),
                MaxMessageBytes = C("max.message.bytes"),
                MessageDownconversionEnable = C("message.downconversion.enable"),
                MessageFormatVersion = C("message.format.version"),
                MessageTimestampAfterMaxMs = C("message.timestamp.after.max.ms"),
                MessageTimestampBeforeMaxMs = C("message.timestamp.before.max.ms"),
                MessageTimestampDifferenceMaxMs = C("message.timestamp.difference.max.ms"),
                MessageTimestampType = C("message.timestamp.type"),
                MinCleanableDirtyRatio = C("min.cleanable.dirty.ratio"),
                MinCompactionLagMs = C("min.compaction.lag.ms"),
                MinInsyncReplicas = C("min.insync.replicas"),
                Preallocate = C("preallocate"),
                RemoteLogCopyDisable = C("remote.log.copy.disable"),
                RemoteLogDeleteOnDisable = C("remote.log.delete.on.disable"),
                RemoteStorageEnable = C("remote.storage.enable"),
                RetentionBytes = C("retention.bytes"),
                RetentionMs = C("retention.ms"),
                SegmentBytes = C("segment.bytes"),
                SegmentIndexBytes = C("segment.index.bytes"),
                SegmentJitterMs = C("segment.jitter.ms"),
                SegmentMs = C("segment.ms"),
                UncleanLeaderElectionEnable = C("unclean.leader.election.enable")
            });
        }
    }

    private async Task ScanConsumerGroups(string clusterUrl, CancellationToken ct)
    {
        // Each group costs two paged calls under its escaped id: one for members and one for lags.
        foreach (var group in await GetPages($"{clusterUrl}/consumer-groups", ClusterAuth, ct))
        {
            var groupId = (string)group["consumer_group_id"]!;
            var groupKey = Key(ConfluentKafkaEntityKey.ConsumerGroup, _clusterName, groupId);
            var groupUrl = $"{clusterUrl}/consumer-groups/{Uri.EscapeDataString(groupId)}";

            var members = await GetPages($"{groupUrl}/consumers", ClusterAuth, ct);
            // Lags list every partition the group has committed on, which names its topics even
            // when no member is connected.
            var subscribed = new SortedSet<string>(StringComparer.Ordinal);
            // A failed lags call only leaves the group's topic list empty. Any other error ends
            // the consumer-group section through Section.
            try
            {
                foreach (var lag in await GetPages($"{groupUrl}/lags", ClusterAuth, ct))
                    subscribed.Add((string)lag["topic_name"]!);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogDebug("Lags of group {GroupId} unavailable: {Message}", groupId, ex.Message);
            }

            // Keeps only topics that ScanTopics found, already sorted ordinally by the SortedSet.
            // For example, lags on x, b and a with a and b known give "a, b".
            var knownSubscribed = subscribed.Where(_knownTopics.Contains).ToList();
            Add(ConfluentKafkaEntityKey.ConsumerGroup, new ConfluentKafkaConsumerGroup
            {
                UniqueId = groupKey,
                ParentKey = _clusterKey,
                Name = groupId,
                State = (string?)group["state"],
                PartitionAssignor = (string?)group["partition_assignor"],
                MemberCount = members.Count,
                SubscribedTopics = knownSubscribed.Count > 0 ? string.Join(", ", knownSubscribed) : null,
                // The coordinator comes as a link to its broker, e.g. ".../brokers/3".
                CoordinatorId = ((string?)group["coordinator"]?["related"])?.Split('/')[^1]
            });

            // The edge runs from topic to group, meaning the group reads the topic.
            foreach (var topic in knownSubscribed)
                AddDependency(TopicKey(topic), groupKey);
        }
    }

    private async Task ScanSchemas(CancellationToken ct)
    {
        var baseUrl = ConfiguredUrl.WithHttpsDefault(_options.SchemaApi);
        await SsrfGuard.ValidateAsync(baseUrl, ct);
        var auth = Basic(_options.SchemaApiKey, _options.SchemaApiSecret);

        // The subjects call returns a JSON array of names, which Values<string> reads in order.
        foreach (var subject in (await Send($"{baseUrl}/subjects", auth, ct)).Values<string>())
        {
            var subjectUrl = $"{baseUrl}/subjects/{Uri.EscapeDataString(subject!)}";
            var schemaKey = Key(ConfluentKafkaEntityKey.Schema, _clusterName, subject!);
            // Every version of every subject is fetched one at a time. Requests therefore grow
            // with the total number of versions.
            var versions = (await Send($"{subjectUrl}/versions", auth, ct)).Values<int>().ToList();

            // After the loop this holds the response for the last entry in the versions list. It
            // stays null when the list is empty.
            JToken? latest = null;
            foreach (var version in versions)
            {
                latest = await Send($"{subjectUrl}/versions/{version}", auth, ct);
                Add(ConfluentKafkaEntityKey.SchemaVersion, new ConfluentKafkaSchemaVersion
                {
                    UniqueId = Key(ConfluentKafkaEntityKey.SchemaVersion, _clusterName, subject!, version.ToString()),
                    ParentKey = schemaKey,
                    Name = $"{subject} v{version}",
                    Subject = subject,
                    Version = version,
                    SchemaId = (int?)latest["id"],
                    SchemaType = SchemaType(latest)
                });
            }

            // Asks for the subject's level, falling back to the global one. A failed call leaves
            // this null and the subject is still recorded.
            string? compatibility = null;
            try
            {
                compatibility = (string?)(await Send($"{baseUrl}/config/{Uri.EscapeDataString(subject!)}?defaultToGlobal=true", auth, ct))["compatibilityLevel"];
            }
            catch (HttpRequestException ex)
            {
                _logger.LogDebug("Compatibility of {Subject} unavailable: {Message}", subject, ex.Message);
            }

            // Subjects follow the topic-name strategy: "<topic>-key" or "<topic>-value".
            var topic = Regex.Replace(subject!, "-(key|value)$", "");
            // A link is made only when stripping actually changed the name and the result is a
            // known topic. "orders-value" gives "orders", while a subject "orders" gives no link.
            var linkedTopic = topic != subject && _knownTopics.Contains(topic) ? topic : null;
            Add(ConfluentKafkaEntityKey.Schema, new ConfluentKafkaSchema
            {
                UniqueId = schemaKey,
                ParentKey = _clusterKey,
                Name = subject,
                SchemaType = latest is null ? null : SchemaType(latest),
                Compatibility = compatibility,
                LatestVersion = versions.Count > 0 ? versions.Max() : null,
                VersionCount = versions.Count,
                LinkedTopic = linkedTopic
            });
            // The edge runs from schema to topic.
            if (linkedTopic != null)
                AddDependency(schemaKey, TopicKey(linkedTopic));

            // Fields come only from that last fetched version.
            if (latest != null)
            {
                // Uses the version number from the response body and builds field keys the same
                // way. Each field's ParentKey therefore matches a SchemaVersion row.
                var versionKey = Key(ConfluentKafkaEntityKey.SchemaVersion, _clusterName, subject!, ((int)latest["version"]!).ToString());
                // Positions are 1-based, in the order ParseFields flattens the fields, with nested
                // fields right after their parent.
                var position = 0;
                foreach (var (path, type, nullable, defaultValue, doc) in ParseFields(SchemaType(latest), (string)latest["schema"]!))
                {
                    Add(ConfluentKafkaEntityKey.SchemaField, new ConfluentKafkaSchemaField
                    {
                        UniqueId = Key(ConfluentKafkaEntityKey.SchemaField, _clusterName, subject!, ((int)latest["version"]!).ToString(), path),
                        ParentKey = versionKey,
                        Name = path.Split('.')[^1],
                        FieldPath = path,
                        FieldType = type,
                        IsNullable = nullable,
                        DefaultValue = defaultValue,
                        Doc = doc,
                        OrdinalPosition = ++position
                    });
                }
            }
        }
    }

    /// <summary>
    /// Schema Registry leaves schemaType out for Avro.
    /// </summary>
    private static string SchemaType(JToken version) => (string?)version["schemaType"] ?? "AVRO";

    /// <summary>
    /// Flattens a schema into (path, type, nullable, default, doc) per field; nested records and
    /// objects give dotted paths such as "address.city".
    /// </summary>
    private static List<(string Path, string? Type, bool? Nullable, string? Default, string? Doc)> ParseFields(string schemaType, string schema)
    {
        var fields = new List<(string, string?, bool?, string?, string?)>();
        // A schema type outside the three cases matches no branch and yields no fields.
        switch (schemaType)
        {
            case "AVRO":
                AvroFields(JToken.Parse(schema), "", fields);
                break;
            case "JSON":
                JsonSchemaFields(JToken.Parse(schema), "", fields);
                break;
            case "PROTOBUF":
                // Each open message is stored with the brace depth at which it opened. Joining the
                // names from outermost to innermost gives the dotted path, and nullable is true
                // only for the optional label.
                var messages = new Stack<(string Name, int Depth)>();
                var depth = 0;
                // One statement per line, so one-line messages read like spread-out ones.
                foreach (var line in schema.Replace("{", "{\n").Replace("}", "\n}\n").Replace(";", ";\n").Split('\n'))
                {
                    var message = ProtobufMessage.Match(line);
                    // Lines before the first message, such as syntax or package lines, are never
                    // read as fields.
                    if (message.Success)
                        messages.Push((message.Groups[1].Value, depth));
                    else if (messages.Count > 0 && ProtobufField.Match(line) is { Success: true } field)
                        fields.Add(($"{string.Join(".", messages.Reverse().Select(m => m.Name))}.{field.Groups[3].Value}",
                            field.Groups[2].Value, field.Groups[1].Value == "optional", null, null));
                    // Braces of a oneof or enum change the depth without pushing a name, so fields
                    // inside a oneof take the enclosing message's path.
                    depth += line.Count(c => c == '{') - line.Count(c => c == '}');
                    // Pops every message whose block has closed. For "message A { message B {
                    // int32 x = 1; } string y = 2; }", B is pushed at depth 1 and x becomes A.B.x.
                    // The "}" line drops the depth to 1 and pops B, so y becomes A.y.
                    while (messages.Count > 0 && depth <= messages.Peek().Depth)
                        messages.Pop();
                }
                break;
        }
        return fields;
    }

    private static void AvroFields(JToken record, string prefix, List<(string, string?, bool?, string?, string?)> fields)
    {
        // A record with no fields array adds nothing.
        foreach (var field in record["fields"]?.Children() ?? [])
        {
            var path = prefix + (string)field["name"]!;
            var type = field["type"]!;
            // A union with "null" is an optional field; its other branch gives the type.
            var nullable = type is JArray union && union.Any(t => t is JValue { Value: "null" });
            // For a union, the first non-null branch gives the type. A union holding only null
            // keeps the array.
            if (type is JArray branches)
                type = branches.FirstOrDefault(t => t is not JValue { Value: "null" }) ?? type;
            // A named type such as "string" is a plain string. An inline complex type is an object
            // whose "type" gives record, array or map.
            var typeName = type.Type == JTokenType.String ? (string?)type : (string?)type["type"];
            // The default is kept as compact JSON text. A null default becomes "null" and a string
            // default keeps its quotes.
            fields.Add((path, typeName, nullable, field["default"]?.ToString(Formatting.None), (string?)field["doc"]));
            // Only inline records are descended into. A field typed by the name of a record
            // defined elsewhere stays one row.
            if (typeName == "record")
                AvroFields(type, path + ".", fields);
        }
    }

    private static void JsonSchemaFields(JToken schema, string prefix, List<(string, string?, bool?, string?, string?)> fields)
    {
        // Without a required list no property is required, so every property counts as nullable.
        var required = schema["required"]?.Values<string>().ToHashSet() ?? [];
        foreach (var property in (schema["properties"] as JObject)?.Properties() ?? [])
        {
            var path = prefix + property.Name;
            var type = property.Value["type"];
            // The type may be a single string or an array such as ["string","null"]. A missing
            // type gives a one-item list holding null.
            var types = type is JArray list ? list.Values<string>().ToList() : [(string?)type];
            // Takes the first entry that is not "null". ["null","string"] gives "string".
            var typeName = types.FirstOrDefault(t => t != "null");
            // A property is nullable if it allows null or is not listed as required.
            fields.Add((path, typeName, types.Contains("null") || !required.Contains(property.Name),
                property.Value["default"]?.ToString(Formatting.None), (string?)property.Value["description"]));
            // Only inline object properties are descended into. $ref targets and array items are
            // not followed.
            if (typeName == "object")
                JsonSchemaFields(property.Value, path + ".", fields);
        }
    }

    private async Task ScanConnectors(string clusterId, CancellationToken ct)
    {
        var auth = Basic(_options.CloudApiKey, _options.CloudApiSecret);
        // One call with expand=info,status returns an object keyed by connector name. If the body
        // is not an object, the cast throws InvalidCastException and Section logs it.
        var connectors = (JObject)await Send(
            $"{CloudApi}/connect/v1/environments/{_options.EnvironmentId}/clusters/{clusterId}/connectors?expand=info,status", auth, ct);

        foreach (var (name, connector) in connectors)
        {
            var config = connector!["info"]?["config"];
            var type = (string?)connector["info"]?["type"];
            // Sources name the topic they write, sinks the topics they read.
            var topics = ((string?)config?["kafka.topic"] ?? (string?)config?["topics"] ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var connectorKey = Key(ConfluentKafkaEntityKey.Connector, _clusterName, name);

            Add(ConfluentKafkaEntityKey.Connector, new ConfluentKafkaConnector
            {
                UniqueId = connectorKey,
                ParentKey = _clusterKey,
                Name = name,
                ConnectorType = type,
                ConnectorClass = (string?)config?["connector.class"],
                State = (string?)connector["status"]?["connector"]?["state"],
                Topics = topics.Length > 0 ? string.Join(", ", topics) : null
            });

            // Only known topics become edges. A sink reads its topics (topic to connector). Any
            // other type, a missing one included, writes to them (connector to topic).
            foreach (var topic in topics.Where(_knownTopics.Contains))
            {
                if (type == "sink")
                    AddDependency(TopicKey(topic), connectorKey);
                else
                    AddDependency(connectorKey, TopicKey(topic));
            }
        }
    }

    private async Task ScanKsqldb(CancellationToken ct)
    {
        var baseUrl = ConfiguredUrl.WithHttpsDefault(_options.KsqldbApi);
        await SsrfGuard.ValidateAsync(baseUrl, ct);
        var auth = Basic(_options.KsqldbApiKey, _options.KsqldbApiSecret);

        // The two statements run one after the other, and each answers with its list under its own
        // property name.
        foreach (var (statement, listName) in new[] { ("SHOW STREAMS;", "streams"), ("SHOW TABLES;", "tables") })
        {
            // The body is {"ksql": statement, "streamsProperties": {}}, sent with the ksqlDB media
            // type.
            var body = new StringContent(new JObject { ["ksql"] = statement, ["streamsProperties"] = new JObject() }.ToString(),
                Encoding.UTF8, "application/vnd.ksql.v1+json");
            // Send uses POST here because a body is given.
            var answer = await Send($"{baseUrl}/ksql", auth, ct, body);
            // The answer is an array of results. A result without the named list adds nothing.
            foreach (var item in answer.Children().SelectMany(a => a[listName]?.Children() ?? []))
            {
                var name = (string)item["name"]!;
                var topic = (string?)item["topic"];
                var objectKey = Key(ConfluentKafkaEntityKey.KsqldbObject, _clusterName, name);
                Add(ConfluentKafkaEntityKey.KsqldbObject, new ConfluentKafkaKsqldbObject
                {
                    UniqueId = objectKey,
                    ParentKey = _clusterKey,
                    Name = name,
                    ObjectType = (string?)item["type"],
                    KafkaTopic = topic,
                    ValueFormat = (string?)item["valueFormat"]
                });
                // The edge runs from topic to ksqlDB object.
                if (topic != null && _knownTopics.Contains(topic))
                    AddDependency(TopicKey(topic), objectKey);
            }
        }
    }

    private async Task ScanFlink(CancellationToken ct)
    {
        var baseUrl = ConfiguredUrl.WithHttpsDefault(_options.FlinkRestBase);
        await SsrfGuard.ValidateAsync(baseUrl, ct);
        var auth = Basic(_options.FlinkApiKey, _options.FlinkApiSecret);

        var url = $"{baseUrl}/sql/v1/organizations/{_options.FlinkOrganizationId}/environments/{_options.EnvironmentId}/statements";
        foreach (var statement in await GetPages(url, auth, ct))
        {
            var name = (string)statement["name"]!;
            // A statement without text becomes empty and yields no tables.
            var sql = (string?)statement["spec"]?["statement"] ?? "";
            var sinks = TableNames(FlinkSinkPattern.Matches(sql));
            // Except removes any table that is also a sink. "INSERT INTO out SELECT * FROM src
            // JOIN out" gives sinks [out] and sources [src]. A name such as `cat`.`db`.`orders`
            // reduces to orders.
            var sources = TableNames(FlinkSourcePattern.Matches(sql)).Except(sinks).ToList();
            var statementKey = Key(ConfluentKafkaEntityKey.FlinkStatement, _clusterName, name);

            Add(ConfluentKafkaEntityKey.FlinkStatement, new ConfluentKafkaFlinkStatement
            {
                UniqueId = statementKey,
                ParentKey = _clusterKey,
                Name = name,
                SqlKind = (string?)statement["status"]?["traits"]?["sql_kind"],
                Status = (string?)statement["status"]?["phase"],
                ComputePoolId = (string?)statement["spec"]?["compute_pool_id"],
                Principal = (string?)statement["spec"]?["principal"],
                SqlText = sql,
                SourceTables = sources.Count > 0 ? string.Join(", ", sources) : null,
                SinkTables = sinks.Count > 0 ? string.Join(", ", sinks) : null
            });

            // Flink tables of a Confluent cluster are its topics.
            foreach (var source in sources.Where(_knownTopics.Contains))
                AddDependency(TopicKey(source), statementKey);
            // Sinks give edges from the statement to the topic.
            foreach (var sink in sinks.Where(_knownTopics.Contains))
                AddDependency(statementKey, TopicKey(sink));
        }
    }

    /// <summary>
    /// The last part of each (possibly `quoted` and catalog.database qualified) table name.
    /// </summary>
    private static List<string> TableNames(MatchCollection matches) =>
        matches.Select(m => (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Replace("`", "").Split('.')[^1])
            .Distinct(StringComparer.Ordinal).ToList();

    private async Task Section(string name, Func<Task> scan)
    {
        // One section failing leaves the others and the topic rows intact.
        try
        {
            // Rows a scan added before it failed are kept, so its lists may be partial. Other
            // exceptions, such as cancellation or a duplicate dictionary key, still end Process.
            await scan();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidCastException)
        {
            _logger.LogWarning("Confluent {Section} scan failed: {Message}", name, ex.Message);
        }
    }

    private async Task<List<JObject>> GetPages(string url, AuthenticationHeaderValue auth, CancellationToken ct)
    {
        var items = new List<JObject>();
        // REST v3 and Flink answer a page of "data" and the absolute link of the next page.
        for (string? next = url; !string.IsNullOrEmpty(next);)
        {
            var page = await Send(next, auth, ct);
            // A page with no data array adds nothing.
            items.AddRange(page["data"]?.Children<JObject>() ?? []);
            // Paging stops when metadata.next is missing, null or empty. Schema Registry and
            // ksqlDB calls use Send directly and are not paged.
            next = (string?)page["metadata"]?["next"];
        }
        return items;
    }

    private async Task<JToken> Send(string url, AuthenticationHeaderValue auth, CancellationToken ct, HttpContent? body = null)
    {
        // Sends GET without a body and POST with one. Disposing the request also disposes its
        // content.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url) { Content = body };
        request.Headers.Authorization = auth;
        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so that the error can quote it.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The message quotes at most the first 500 characters of the body, and the status code
            // is kept on the exception.
            throw new HttpRequestException(
                $"{request.Method} {url} answered {(int)response.StatusCode}: {(text.Length > 500 ? text[..500] : text)}",
                null, response.StatusCode);
        }
        // A success body that is not JSON throws a Newtonsoft JsonException subtype, which Section
        // handles like a failed call.
        return JToken.Parse(text);
    }

    /// <summary>
    /// Encodes "key:secret" as UTF-8 and then Base64. For example, "k:s" becomes "azpz".
    /// </summary>
    private static AuthenticationHeaderValue Basic(string key, string secret) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{key}:{secret}")));

    /// <summary>
    /// True only if every value contains non-whitespace text, so a single blank value skips the
    /// whole section.
    /// </summary>
    private static bool IsSet(params string?[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Keys follow the Apache Kafka provider: the parts joined by "|", then "#" and the short
    /// name, e.g. "prod|orders|#|tp".
    /// </summary>
    private static string Key(ConfluentKafkaEntityKey key, params string[] parts) =>
        $"{string.Join("|", parts)}|#|{key.ShortName}";

    /// <summary>
    /// Builds the same parts ScanTopics uses for a topic's UniqueId, so edges resolve to topic
    /// rows.
    /// </summary>
    private string TopicKey(string topic) => Key(ConfluentKafkaEntityKey.Topic, _clusterName, topic);

    /// <summary>
    /// Every key was created in the constructor's dictionary, so this indexer never misses.
    /// </summary>
    private void Add(ConfluentKafkaEntityKey key, IRowable row) => _rows[key].Add(row.ToRow()!);

    private void AddDependency(string from, string to)
    {
        // HashSet.Add returns false for a pair already seen, so each directed edge is written only
        // once.
        if (_seenDependencies.Add((from, to)))
            Add(ConfluentKafkaEntityKey.Dependency, new ConfluentKafkaDependency { FromObjectKey = from, ToObjectKey = to });
    }

    private (string EntityName, string FilePath) SaveEntity(List<object[]> rows, ConfluentKafkaEntityKey entityKey)
    {
        // The file is named after the entity's Name with a .json extension. ChangeExtension
        // replaces anything after a last dot in Name.
        var fileName = Path.ChangeExtension(Path.Combine(_outPath!, entityKey.Name), "json");
        // CreateText overwrites any existing file with that name.
        using var file = File.CreateText(fileName);
        using var writer = new JsonTextWriter(file) { Formatting = Formatting.Indented };
        // Each row serializes as a JSON array, so the file holds an array of arrays.
        new JsonSerializer().Serialize(writer, rows);

        return (entityKey.Name, fileName);
    }
}
