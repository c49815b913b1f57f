using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// ApiUrl, Secret and AuthToken are write-only synonyms for Hostname, ClientSecret and
/// PersonalAccessToken.
/// </summary>
public sealed class DatabricksConnectionOptions : ConnectionOptionsBase
{
    // Empty values are skipped rather than assigned, so they never overwrite a value that is
    // already set.
    private string _hostname;
    /// <summary>
    /// A synonym only fills one of these fields while it is still null, so the primary property
    /// wins when it is set.
    /// </summary>
    private string _clientSecret;
    /// <summary>
    /// If a synonym runs first, a non-blank primary value later replaces it; a blank primary value
    /// keeps it.
    /// </summary>
    private string _personalAccessToken;

    /// <summary>
    /// Reading never returns null, even when no hostname or ApiUrl was given.
    /// </summary>
    public string Hostname { get => _hostname ?? string.Empty; init => _hostname = string.IsNullOrWhiteSpace(value) ? _hostname : value; }

    public string WarehouseId { get; init; }

    public string WorkspaceId { get; init; }

    public string ClientId { get; init; }

    [SensitiveInfo]
    public string ClientSecret { get => _clientSecret; init => _clientSecret = string.IsNullOrWhiteSpace(value) ? _clientSecret : value; }

    [SensitiveInfo]
    public string PersonalAccessToken { get => _personalAccessToken; init => _personalAccessToken = string.IsNullOrWhiteSpace(value) ? _personalAccessToken : value; }

    // Synonyms only fill their target when it has not been set yet.
    public string ApiUrl { get => null; init { if (_hostname == null) { _hostname = value; } } }

    /// <summary>
    /// Getters return null so the synonyms never serialise a second copy of the secret.
    /// </summary>
    [SensitiveInfo]
    public string Secret { get => null; init { if (_clientSecret == null) { _clientSecret = value; } } }

    [SensitiveInfo]
    public string AuthToken { get => null; init { if (_personalAccessToken == null) { _personalAccessToken = value; } } }

    /// <summary>
    /// Defaults to "oauth" when no mode is supplied.
    /// </summary>
    public string AuthMode { get; init; } = "oauth";
}
