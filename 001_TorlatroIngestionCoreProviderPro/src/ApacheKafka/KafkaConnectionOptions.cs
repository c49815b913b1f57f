/*
 * Connection settings for a Kafka cluster: broker addresses, security protocol, SASL credentials,
 * SSL certificate material and an extra settings dictionary. All properties are init-only except
 * OptionalSettings.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;

public sealed class KafkaConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    /// <summary>
    /// Starts as null despite the non-nullable type, so it holds null until an initializer sets it.
    /// </summary>
    public string BootstrapServers { get; init; } = null!;

    public string SecurityProtocol { get; init; } = "PLAINTEXT";

    public string? SaslMechanism { get; init; }

    [SensitiveInfo]
    public string? SaslUsername { get; init; }

    [SensitiveInfo]
    public string? SaslPassword { get; init; }

    public string? SslCaCertificate { get; init; }

    public string? SslClientCertificate { get; init; }

    [SensitiveInfo]
    public string? SslClientKey { get; init; }

    /// <summary>
    /// Certificate verification is on unless turned off.
    /// </summary>
    public bool SslVerifyCertificate { get; init; } = true;

    public string? ClusterName { get; init; }

    /// <summary>
    /// The only property with a setter, so it can be replaced after construction.
    /// </summary>
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }
}
