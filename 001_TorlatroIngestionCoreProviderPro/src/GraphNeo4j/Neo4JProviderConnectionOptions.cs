using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.GraphNeo4j;

/// <summary>
/// Strongly-typed connection options for Neo4j provider.
/// Supports Bearer and Kerberos authentication as per Neo4j 5 driver documentation.
/// </summary>
public sealed class Neo4JProviderConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Neo4j database connection URL.
    /// Examples: neo4j://localhost:7687, bolt://neo4j.example.com:7687, neo4j+s://aura.neo4j.io:7687
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Username for basic authentication (optional if using Bearer or Kerberos token).
    /// </summary>
    public string User { get; init; }

    /// <summary>
    /// Password for basic authentication (optional if using Bearer or Kerberos token).
    /// Sensitive - will be sanitized in logs.
    /// </summary>
    [SensitiveInfo]
    public string Password { get; init; }

    /// <summary>
    /// Bearer token for Neo4j 5+ OIDC authentication.
    /// Sensitive - will be sanitized in logs.
    /// </summary>
    [SensitiveInfo]
    public string Token { get; init; }

    /// <summary>
    /// Kerberos ticket for authentication.
    /// Used when authenticating via Kerberos/Kinit as recommended by Neo4j for external auth providers.
    /// Sensitive - will be sanitized in logs.
    /// </summary>
    [SensitiveInfo]
    public string KerberosToken { get; init; }
}
