using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

/// <summary>
/// Entity type keys for the Confluent Kafka objects.
/// Key numbering – append only; never change an existing value.
/// </summary>
public sealed class ConfluentKafkaEntityKey : SmartEnum<ConfluentKafkaEntityKey>
{
    /// <summary>Short name: CL</summary>
    public static readonly ConfluentKafkaEntityKey Cluster = new("core_confluent_kafka_cluster", "cl", 1);

    /// <summary>Short name: TP</summary>
    public static readonly ConfluentKafkaEntityKey Topic = new("core_confluent_kafka_topic", "tp", 2);

    /// <summary>Short name: CG</summary>
    public static readonly ConfluentKafkaEntityKey ConsumerGroup = new("core_confluent_kafka_consumer_group", "cg", 3);

    /// <summary>Short name: SCH</summary>
    public static readonly ConfluentKafkaEntityKey Schema = new("core_confluent_kafka_schema", "sch", 4);

    /// <summary>Short name: SV</summary>
    public static readonly ConfluentKafkaEntityKey SchemaVersion = new("core_confluent_kafka_schema_version", "sv", 5);

    /// <summary>Short name: SF</summary>
    public static readonly ConfluentKafkaEntityKey SchemaField = new("core_confluent_kafka_schema_field", "sf", 6);

    /// <summary>Short name: CN</summary>
    public static readonly ConfluentKafkaEntityKey Connector = new("core_confluent_kafka_connector", "cn", 7);

    /// <summary>Short name: KS</summary>
    public static readonly ConfluentKafkaEntityKey KsqldbObject = new("core_confluent_kafka_ksqldb", "ks", 8);

    /// <summary>Short name: FS</summary>
    public static readonly ConfluentKafkaEntityKey FlinkStatement = new("core_confluent_kafka_flink_statement", "fs", 9);

    /// <summary>Short name: DEPENDENCY</summary>
    public static readonly ConfluentKafkaEntityKey Dependency = new("core_confluent_kafka_dependency", "dependency", 10);

    /// <summary>
    /// Short code for the key, lowercase, e.g. "tp" for Topic.
    /// </summary>
    public string ShortName { get; }

    /// <summary>
    /// The numeric key goes to the base type with the name; stored numbers depend on it, so
    /// existing values must never change.
    /// </summary>
    private ConfluentKafkaEntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }
}
