using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Elasticsearch;

/// <summary>
/// Connection options for Elasticsearch service supporting SQL over REST API
/// </summary>
public sealed class ElasticsearchConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Elasticsearch endpoint URL. For SQL over REST, provide the base URL including scheme and optional port (e.g., http://localhost:9200 or https://example.es.io:443).
    /// </summary>
    public string Url { get; init; }

    /// <summary>
    /// Hostname when Url is not provided. Combined with UseSsl and Port to construct endpoint.
    /// </summary>
    public string Host { get; init; }

    /// <summary>
    /// Port when Url is not provided. Defaults to 9200.
    /// </summary>
    public int Port { get; init; } = 9200;

    /// <summary>
    /// Determines whether to use HTTPS. Defaults to true.
    /// </summary>
    public bool UseSsl { get; init; } = true;

    /// <summary>
    /// Indicates whether the server certificate should be validated.
    /// </summary>
    public bool ValidateCertificate { get; init; } = true;

    /// <summary>
    /// Optional basic authentication username.
    /// </summary>
    public string Username { get; init; }

    /// <summary>
    /// Optional basic authentication password.
    /// </summary>
    [SensitiveInfo]
    public string Password { get; init; }

    /// <summary>
    /// Optional API key authentication (Elasticsearch ApiKey scheme).
    /// </summary>
    [SensitiveInfo]
    public string ApiKey { get; init; }

    /// <summary>
    /// Additional client settings that can be stored and reused by callers (not currently consumed directly by provider).
    /// </summary>
    public IReadOnlyDictionary<string, object> OptionalSettings { get; init; }
}
