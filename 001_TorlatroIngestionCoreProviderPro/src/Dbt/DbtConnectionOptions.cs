using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Dbt;

/// <summary>
/// Strongly-typed connection options for dbt provider
/// </summary>
public sealed class DbtConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// The REST API URL for dbt Cloud or dbt Core
    /// </summary>
    public string ApiUrl { get; init; } = string.Empty;

    /// <summary>
    /// The GraphQL API URL for dbt Cloud (Discovery API)
    /// </summary>
    public string GraphqlUrl { get; init; } = string.Empty;

    /// <summary>
    /// Authentication token (Bearer token for Cloud API or Personal Access Token)
    /// </summary>
    [SensitiveInfo]
    public string AuthToken { get; init; } = string.Empty;
}
