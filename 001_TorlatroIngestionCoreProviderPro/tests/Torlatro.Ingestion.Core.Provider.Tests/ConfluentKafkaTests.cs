/*
 * Runs ConfluentKafkaProvider against an IHttpClientFactory whose handler answers each request
 * from a URL-to-JSON function, and returns 500 wherever that function yields null.
 * FetchDataFromApis writes one JSON array file per message type into a temporary folder, which
 * Dispose deletes. Read loads those files keyed by the message type without its
 * "core_confluent_kafka_" prefix. The first test configures every API and checks the rows, the
 * keys (name parts joined by "|" plus a "|#|" type suffix) and the dependency edges. The second
 * test configures only the cluster API and makes one of its pages fail.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class ConfluentKafkaTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the files of one test never mix with another's.
    /// </summary>
    private readonly string _workingFolder = Directory.CreateTempSubdirectory("confluent").FullName;

    public void Dispose() => Directory.Delete(_workingFolder, true);

    /// <summary>
    /// Cluster pages are matched under this https base, although the options give only the host.
    /// </summary>
    private const string Cluster = "https://203.0.113.20/kafka/v3/clusters";

    /// <summary>
    /// The Kafka REST v3 pages of a cluster with topics "orders" and "payments" (over two pages)
    /// and the consumer group "billing".
    /// </summary>
    private static string? ClusterPage(string url) => url switch
    {
        Cluster => """{ "data": [ { "cluster_id": "lkc-1" } ], "metadata": { "next": null } }""",
        $"{Cluster}/lkc-1/topics" => $$"""{ "data": [ { "topic_name": "orders", "is_internal": false, "partitions_count": 6, "replication_factor": 3 } ], "metadata": { "next": "{{Cluster}}/lkc-1/topics?page_token=2" } }""",
        $"{Cluster}/lkc-1/topics?page_token=2" => """{ "data": [ { "topic_name": "payments", "partitions_count": 1 } ], "metadata": {} }""",
        $"{Cluster}/lkc-1/topics/orders/configs" => """{ "data": [ { "name": "cleanup.policy", "value": "compact" }, { "name": "retention.ms", "value": "1000" } ] }""",
        $"{Cluster}/lkc-1/topics/payments/configs" => """{ "data": [] }""",
        $"{Cluster}/lkc-1/consumer-groups" => """{ "data": [ { "consumer_group_id": "billing", "state": "STABLE", "partition_assignor": "range", "coordinator": { "related": "https://203.0.113.20/kafka/v3/clusters/lkc-1/brokers/3" } } ] }""",
        $"{Cluster}/lkc-1/consumer-groups/billing/consumers" => """{ "data": [ { "consumer_id": "c1" }, { "consumer_id": "c2" } ] }""",
        $"{Cluster}/lkc-1/consumer-groups/billing/lags" => """{ "data": [ { "topic_name": "orders" }, { "topic_name": "orders" }, { "topic_name": "deleted" } ] }""",
        _ => null
    };

    [Fact]
    public async Task EveryApiIsReadThroughToRowsAndDependencyEdges()
    {
        // Holds a required integer, a nullable described string, and a nested object that is
        // itself not required but has a required field.
        const string json = """{ "type": "object", "required": ["id"], "properties": { "id": { "type": "integer" }, "note": { "type": ["string", "null"], "description": "free text" }, "meta": { "type": "object", "required": ["at"], "properties": { "at": { "type": "string" } } } } }""";
        // Holds an optional field, a nested message with a repeated field, a field of the nested
        // type, an enum, an option line and a second top-level message.
        const string proto = """
            syntax = "proto3";
            option java_package = "x";
            message Order {
              int64 id = 1;
              optional string note = 2;
              message Line {
                string sku = 1;
                repeated int32 qty = 2;
              }
              repeated Line lines = 3;
              enum Kind { A = 0; }
            }
            message Other { bool flag = 1; }
            """;
        // The address field is a union with null around a nested record whose city has a default.
        const string avro = """{ "type": "record", "name": "Order", "fields": [ { "name": "id", "type": "long", "doc": "key" }, { "name": "address", "type": [ "null", { "type": "record", "name": "Address", "fields": [ { "name": "city", "type": "string", "default": "Prague" } ] } ] } ] }""";
        // Collects "host key:secret" pairs, so the final assertion can check which credentials
        // went to which API.
        var auth = new HashSet<string>();
        var provider = Provider(new ConfluentKafkaConnectionOptions
        {
            ClusterApi = "203.0.113.20", ClusterName = "prod", ClusterApiKey = "ck", ClusterApiSecret = "cs",
            SchemaApi = "203.0.113.21", SchemaApiKey = "sk", SchemaApiSecret = "ss",
            CloudApiKey = "gk", CloudApiSecret = "gs", EnvironmentId = "env-1",
            KsqldbApi = "203.0.113.22", KsqldbApiKey = "kk", KsqldbApiSecret = "ks",
            FlinkRestBase = "203.0.113.23", FlinkOrganizationId = "org-1", FlinkApiKey = "fk", FlinkApiSecret = "fs"
        }, request =>
        {
            var url = request.RequestUri!.ToString();
            // The Authorization parameter is Base64 of "key:secret", so decoding it exposes the
            // pair that was sent.
            auth.Add($"{request.RequestUri.Host} {Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers.Authorization!.Parameter!))}");
            // Read synchronously because the ksqlDB answer depends on whether the request body
            // asks for streams.
            var body = request.Content?.ReadAsStringAsync().Result ?? "";
            // Cluster pages are tried first; every other URL falls through to the table below, and
            // unknown URLs give null and therefore a 500.
            return ClusterPage(url) ?? url switch
            {
                "https://203.0.113.21/subjects" => """[ "orders-value", "payments-value", "audit" ]""",
                "https://203.0.113.21/subjects/payments-value/versions" or "https://203.0.113.21/subjects/audit/versions" => "[ 1 ]",
                "https://203.0.113.21/subjects/payments-value/versions/1" => new JObject { ["subject"] = "payments-value", ["version"] = 1, ["id"] = 12, ["schemaType"] = "JSON", ["schema"] = json }.ToString(),
                "https://203.0.113.21/subjects/audit/versions/1" => new JObject { ["subject"] = "audit", ["version"] = 1, ["id"] = 13, ["schemaType"] = "PROTOBUF", ["schema"] = proto }.ToString(),
                "https://203.0.113.21/subjects/orders-value/versions" => "[ 1, 2 ]",
                "https://203.0.113.21/subjects/orders-value/versions/1" => """{ "subject": "orders-value", "version": 1, "id": 10, "schema": "{\"type\":\"string\"}" }""",
                "https://203.0.113.21/subjects/orders-value/versions/2" => new JObject { ["subject"] = "orders-value", ["version"] = 2, ["id"] = 11, ["schema"] = avro }.ToString(),
                "https://203.0.113.21/config/orders-value?defaultToGlobal=true" => """{ "compatibilityLevel": "BACKWARD" }""",
                "https://api.confluent.cloud/connect/v1/environments/env-1/clusters/lkc-1/connectors?expand=info,status" => """
                    { "pg-sink": { "info": { "name": "pg-sink", "type": "sink", "config": { "connector.class": "PostgresSink", "topics": "orders, payments" } }, "status": { "connector": { "state": "RUNNING" } } },
                      "gen-source": { "info": { "name": "gen-source", "type": "source", "config": { "kafka.topic": "payments" } }, "status": { "connector": { "state": "PAUSED" } } } }
                    """,
                "https://203.0.113.22/ksql" when body.Contains("SHOW STREAMS") => """[ { "@type": "streams", "streams": [ { "type": "STREAM", "name": "ORDERS_S", "topic": "orders", "valueFormat": "AVRO" } ] } ]""",
                "https://203.0.113.22/ksql" => """[ { "@type": "tables", "tables": [] } ]""",
                "https://203.0.113.23/sql/v1/organizations/org-1/environments/env-1/statements" => """
                    { "data": [ { "name": "enrich", "spec": { "statement": "INSERT INTO `payments` SELECT * FROM `cat`.`db`.`orders` o JOIN customers c ON o.c = c.id", "compute_pool_id": "lfcp-1" },
                                  "status": { "phase": "RUNNING", "traits": { "sql_kind": "INSERT_INTO" } } } ], "metadata": { "next": "" } }
                    """,
                _ => null
            };
        });

        var rows = Read(await provider.FetchDataFromApis(_workingFolder));

        // Ten message types: the nine entity types checked below plus dependency.
        Assert.Equal(10, rows.Count);
        // The second column is null, followed by the configured name, the cluster id and the
        // environment.
        Assert.Equal(["prod|#|cl", null, "prod", "lkc-1", "env-1"], rows["cluster"].Single().Select(v => (string?)v));
        var orders = rows["topic"][0];
        Assert.Equal(["prod|orders|#|tp", "prod|#|cl", "orders"], orders.Take(3).Select(v => (string)v!));
        // Positions 7 and 37 hold cleanup.policy and retention.ms from the topic's configuration
        // page.
        Assert.Equal(["compact", "1000"], new[] { orders[7], orders[37] }.Select(v => (string)v!));
        Assert.Equal("prod|payments|#|tp", rows["topic"][1][0]);
        // Reads two members, orders as the single topic taken from the three lag entries, and
        // broker 3 from the coordinator's related link.
        Assert.Equal(["prod|billing|#|cg", "prod|#|cl", "billing", "STABLE", "range", "2", "orders", "3"],
            rows["consumer_group"].Single().Select(v => (string)v!));
        // Neither orders-value version gives a schemaType, yet the row reports AVRO; the topic
        // orders comes from the "-value" subject name.
        Assert.Equal(["prod|orders-value|#|sch", "prod|#|cl", "orders-value", "AVRO", "BACKWARD", "2", "2", "orders"],
            rows["schema"][0].Select(v => (string)v!));
        Assert.Equal(["JSON", "PROTOBUF"], rows["schema"].Skip(1).Select(r => (string)r[3]!));
        Assert.Equal(["prod|orders-value|1|#|sv", "prod|orders-value|2|#|sv", "prod|payments-value|1|#|sv", "prod|audit|1|#|sv"],
            rows["schema_version"].Select(r => (string)r[0]!));
        var fields = rows["schema_field"].ToLookup(r => (string)r[1]!);
        // orders-value version 1 is a bare string schema and produces no field rows.
        Assert.Equal(["prod|orders-value|2|#|sv", "prod|payments-value|1|#|sv", "prod|audit|1|#|sv"], fields.Select(g => g.Key));
        // Nested fields are flattened into dotted paths; the null union marks address as nullable,
        // and the doc text goes to position 7.
        Assert.Equal([["id", "long", "False", "key"], ["address", "record", "True", null], ["address.city", "string", "False", null]],
            fields["prod|orders-value|2|#|sv"].Select(r => new[] { (string?)r[3], (string?)r[4], (string?)r[5], (string?)r[7] }));
        // Defaults are stored as JSON text, so the string Prague keeps its quotes.
        Assert.Equal("\"Prague\"", fields["prod|orders-value|2|#|sv"].ElementAt(2)[6]);
        // Fields named in "required" are not nullable, a type array containing null is nullable,
        // and meta is nullable because the root does not require it.
        Assert.Equal([["id", "integer", "False", null], ["note", "string", "True", "free text"], ["meta", "object", "True", null], ["meta.at", "string", "False", null]],
            fields["prod|payments-value|1|#|sv"].Select(r => new[] { (string?)r[3], (string?)r[4], (string?)r[5], (string?)r[7] }));
        // Fields get a Message.field path, optional is nullable, repeated is not, the enum adds no
        // row and a message-typed field keeps its short type name.
        Assert.Equal([["Order.id", "int64", "False"], ["Order.note", "string", "True"], ["Order.Line.sku", "string", "False"],
                ["Order.Line.qty", "int32", "False"], ["Order.lines", "Line", "False"], ["Other.flag", "bool", "False"]],
            fields["prod|audit|1|#|sv"].Select(r => new[] { (string?)r[3], (string?)r[4], (string?)r[5] }));
        // gen-source has no connector.class, so its class is null, and its topic comes from
        // kafka.topic instead of topics.
        Assert.Equal([["pg-sink", "sink", "PostgresSink", "RUNNING", "orders, payments"], ["gen-source", "source", null, "PAUSED", "payments"]],
            rows["connector"].Select(r => r.Skip(2).Select(v => (string?)v).ToArray()));
        // Only the SHOW STREAMS answer has entries; the tables answer is empty.
        Assert.Equal(["ORDERS_S", "STREAM", "orders", "AVRO"], rows["ksqldb"].Single().Skip(2).Select(v => (string)v!));
        var statement = rows["flink_statement"].Single();
        Assert.Equal(["INSERT_INTO", "RUNNING", "lfcp-1"], statement.Skip(3).Take(3).Select(v => (string)v!));
        // Sources drop the catalog and database qualifiers, and payments is the INSERT target.
        Assert.Equal(["orders, customers", "payments"], statement.Skip(8).Select(v => (string)v!));

        // Edges run from topic to consumer, from schema to topic, from source connector to topic
        // and from topic to sink; customers is not a listed topic and gets no edge.
        Assert.Equal(
        [
            "prod|orders|#|tp > prod|billing|#|cg",
            "prod|orders-value|#|sch > prod|orders|#|tp",
            "prod|payments-value|#|sch > prod|payments|#|tp",
            "prod|orders|#|tp > prod|pg-sink|#|cn",
            "prod|payments|#|tp > prod|pg-sink|#|cn",
            "prod|gen-source|#|cn > prod|payments|#|tp",
            "prod|orders|#|tp > prod|ORDERS_S|#|ks",
            "prod|orders|#|tp > prod|enrich|#|fs",
            "prod|enrich|#|fs > prod|payments|#|tp"
        ], rows["dependency"].Select(r => $"{r[0]} > {r[1]}"));
        // Each API is called with its own key and secret.
        Assert.Equal(["203.0.113.20 ck:cs", "203.0.113.21 sk:ss", "api.confluent.cloud gk:gs", "203.0.113.22 kk:ks", "203.0.113.23 fk:fs"], auth);
    }

    [Fact]
    public async Task SectionsWithoutTheirApiAreSkippedAndAFailingSectionLeavesTheTopics()
    {
        // Records every URL requested, to show that unconfigured APIs are never called.
        var requested = new List<string>();
        var provider = Provider(new ConfluentKafkaConnectionOptions
        {
            ClusterApi = "http://203.0.113.20/", ClusterApiKey = "ck", ClusterApiSecret = "cs",
            // Flink without an organization is not configured.
            FlinkRestBase = "203.0.113.23", FlinkApiKey = "fk", FlinkApiSecret = "fs", EnvironmentId = "env-1"
        }, request =>
        {
            // Rewrites the scheme so that this http cluster address matches the https keys in
            // ClusterPage.
            var url = request.RequestUri!.ToString().Replace("http://", "https://");
            requested.Add(url);
            // The consumer-group listing gets a 500 while the topic pages still answer.
            return url.EndsWith("/consumer-groups") ? null : ClusterPage(url);
        });

        var rows = Read(await provider.FetchDataFromApis(_workingFolder));

        // The cluster name falls back to the cluster id.
        Assert.Equal("lkc-1|#|cl", rows["cluster"].Single()[0]);
        // Both topics survive the failed consumer-group section.
        Assert.Equal(2, rows["topic"].Count);
        Assert.All(["consumer_group", "schema", "schema_version", "schema_field", "connector", "ksqldb", "flink_statement", "dependency"],
            key => Assert.Empty(rows[key]));
        Assert.All(requested, url => Assert.StartsWith(Cluster, url));
    }

    /// <summary>
    /// Uses a null logger factory and the default settings, so only the options and the answers
    /// vary between tests.
    /// </summary>
    private static ConfluentKafkaProvider Provider(ConfluentKafkaConnectionOptions options, Func<HttpRequestMessage, string?> answer) =>
        new(NullLoggerFactory.Instance, new ClientFactory(answer), options, ConfluentKafkaSettings.Default);

    /// <summary>
    /// A file whose type lacks the prefix would be keyed by the wrong slice.
    /// </summary>
    private static Dictionary<string, JArray> Read(IReadOnlyCollection<(string MessageType, string FilePath)> files) =>
        files.ToDictionary(f => f.MessageType["core_confluent_kafka_".Length..], f => JArray.Parse(File.ReadAllText(f.FilePath)));

    private sealed class ClientFactory(Func<HttpRequestMessage, string?> answer) : IHttpClientFactory
    {
        /// <summary>
        /// Each created client gets a new handler around the same answer function.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(answer));
    }

    private sealed class Handler(Func<HttpRequestMessage, string?> answer) : HttpMessageHandler
    {
        /// <summary>
        /// A null answer becomes a 500 response with an empty JSON object, which is how tests
        /// simulate a failing endpoint.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request) is { } json
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("{}") });
    }
}
