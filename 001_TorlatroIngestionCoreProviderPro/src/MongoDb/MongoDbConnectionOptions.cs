using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MongoDb;

/// <summary>
/// Connection options for MongoDB metadata ingest.
/// </summary>
public sealed class MongoDbConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    /// <summary>Full mongodb:// or mongodb+srv:// connection string.</summary>
    public string? ConnectionString { get; init; }

    /// <summary>Username when building a connection string from parts.</summary>
    public string? Username { get; init; }

    /// <summary>Password when building a connection string from parts.</summary>
    [SensitiveInfo]
    public string? Password { get; init; }

    /// <summary>Host (and optional port) when building a connection string from parts.</summary>
    public string? Host { get; init; }

    /// <summary>
    /// Auth database — the DB where the user lives (often "admin").
    /// </summary>
    public string? AuthSource { get; init; }

    /// <summary>
    /// Use TLS for the connection. Defaults to true.
    /// </summary>
    public bool UseTls { get; init; } = true;

    /// <summary>
    /// Build a <c>mongodb+srv://</c> SRV link instead of a classic <c>mongodb://</c> one. Defaults to true.
    /// </summary>
    public bool UseSrvSchema { get; init; } = true;

    /// <summary>
    /// Extra settings beyond the named properties; null means none were given.
    /// </summary>
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }
}
