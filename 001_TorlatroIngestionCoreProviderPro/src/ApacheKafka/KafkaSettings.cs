/*
 * Holds Kafka filters: a topic filter tagged as a topic name or regex pattern, and a flag for
 * internal topics.
 */
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;

public sealed class KafkaSettings
{
    public static readonly KafkaSettings Default = new();

    [TenantPattern(TenantPatternKind.TopicNameOrRegex)]
    public string? TopicFilter { get; init; }

    public bool IncludeInternal { get; init; }
}
