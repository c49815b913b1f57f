using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed class PostgreSqlProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    public string Server { get; set; } = string.Empty;
    public string? Port { get; set; }
    public string? User { get; set; }

    [SensitiveInfo]
    public string? Password { get; set; }
    public string? Database { get; set; }
    public string? ApplicationName { get; set; }
    public int? ConnectionTimeoutSec { get; set; }
    public int QueryTimeoutSec { get; set; }

    public bool TrustedConnection { get; set; }

    /// <summary>
    /// Trust the server certificate as-is (self-signed, or an internal CA not present in the
    /// trust store).
    /// </summary>
    public bool TrustServerCertificate { get; set; }
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }

    /// <summary>
    /// Keys are added in a fixed order; OptionalSettings come last and pass through as given.
    /// </summary>
    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        CaseInsensitiveDictionary properties = new();

        string? host = Server;
        var port = Port;

        // With Server "db" and Port "5433" the host becomes "db:5433"; a blank port leaves the
        // host alone.
        if (!string.IsNullOrWhiteSpace(port))
            host += ":" + port;

        properties.AddNotNull("host", host);

        // Trusted connection sends no user id or password, even when they are set; Npgsql has no
        // keyword for it and signs in with the process's integrated (GSS/SSPI) identity.
        if (!TrustedConnection)
        {
            properties.AddNotNull("User Id", User);
            properties.AddNotNull("Password", Password);
        }

        properties.AddNotNull("Database", Database);
        properties.AddNotNull("Application Name", ApplicationName);
        properties.AddNotNull("Timeout", ConnectionTimeoutSec);

        // The flag is added only when true, so false is left to the library default.
        if (TrustServerCertificate)
            properties.AddNotNull("TrustServerCertificate", true);

        if (OptionalSettings is not null)
            foreach (var item in OptionalSettings)
            {
                properties.AddNotNull(item.Key, item.Value);
            }

        return properties;
    }
}
