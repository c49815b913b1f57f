using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

/// <summary>
/// Connection options for the Confluent Kafka scanner.
/// </summary>
public sealed class ConfluentKafkaConnectionOptions : ConnectionOptionsBase
{
    /// <summary>Kafka REST proxy base URL (without scheme), e.g. pkc-xxxxx.westeurope.azure.confluent.cloud:443</summary>
    public string ClusterApi { get; init; }

    /// <summary>Cluster display name.</summary>
    public string ClusterName { get; init; }

    /// <summary>Kafka REST basic-auth user (the cluster's API key)</summary>
    [SensitiveInfo]
    public string ClusterApiKey { get; init; }
    /// <summary>
    /// Marked as sensitive, like every other key and secret in these options.
    /// </summary>
    [SensitiveInfo]
    public string ClusterApiSecret { get; init; }

    /// <summary>Schema Registry base URL (without scheme), e.g. psrc-xxxxx.westeurope.azure.confluent.cloud</summary>
    public string SchemaApi { get; init; }
    /// <summary>
    /// Schema Registry credentials, kept apart from the cluster REST credentials.
    /// </summary>
    [SensitiveInfo]
    public string SchemaApiKey { get; init; }
    [SensitiveInfo]
    public string SchemaApiSecret { get; init; }

    /// <summary>Confluent Cloud control-plane key/secret.</summary>
    [SensitiveInfo]
    public string CloudApiKey { get; init; }
    [SensitiveInfo]
    public string CloudApiSecret { get; init; }

    /// <summary>Optional environment id (format env-xxxxx).</summary>
    public string EnvironmentId { get; init; }

    /// <summary>Optional cluster id (format lkc-xxxxx).</summary>
    public string ClusterId { get; init; }

    /// <summary>ksqlDB endpoint base URL (without scheme).</summary>
    public string KsqldbApi { get; init; }

    /// <summary>ksqlDB basic auth.</summary>
    [SensitiveInfo]
    public string KsqldbApiKey { get; init; }
    /// <summary>
    /// Secret paired with KsqldbApiKey.
    /// </summary>
    [SensitiveInfo]
    public string KsqldbApiSecret { get; init; }

    /// <summary>Flink REST base URL (without scheme), e.g. flink.westeurope.azure.confluent.cloud</summary>
    public string FlinkRestBase { get; init; }

    /// <summary>Optional Flink organization id (UUID).</summary>
    public string FlinkOrganizationId { get; init; }
    /// <summary>
    /// Flink credentials, kept apart from the Cloud control-plane key.
    /// </summary>
    [SensitiveInfo]
    public string FlinkApiKey { get; init; }
    [SensitiveInfo]
    public string FlinkApiSecret { get; init; }
}
