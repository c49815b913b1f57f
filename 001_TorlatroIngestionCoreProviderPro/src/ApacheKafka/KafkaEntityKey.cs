/*
 * Defines exactly four KafkaEntityKey instances, each with a long name, a short name and an
 * integer key from 1 to 4.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;

public sealed class KafkaEntityKey : SmartEnum<KafkaEntityKey>
{
    public static readonly KafkaEntityKey Cluster = new("core_apache_kafka_cluster", "cl", 1);
    public static readonly KafkaEntityKey Topic = new("core_apache_kafka_topic", "tp", 2);
    public static readonly KafkaEntityKey ConsumerGroup = new("core_apache_kafka_consumer_group", "cg", 3);
    /// <summary>
    /// Unlike the other three, its short name is not two letters.
    /// </summary>
    public static readonly KafkaEntityKey Relation = new("core_apache_kafka_relation", "relation", 4);

    /// <summary>
    /// Private, so no instances exist beyond the four static fields.
    /// </summary>
    private KafkaEntityKey(string name, string shortName, int key)
        : base(name, key)
        => ShortName = shortName;

    public string ShortName { get; }
}
