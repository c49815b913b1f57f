/*
 * Turns SQL Server connection settings into a case-insensitive map of connection-string keywords.
 * It picks integrated security or SQL login credentials and adds the encryption flags only when
 * they are switched on. Optional settings are added last.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MsSqlProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
    {
        public string Server { get; set; } = string.Empty;

        public string Port { get; set; }

        public string User { get; set; }

        [SensitiveInfo] public string Password { get; set; }

        public string InitialCatalog { get; set; }

        public string ApplicationName { get; set; }

        public int? ConnectionTimeoutSec { get; set; }

        public int QueryTimeoutSec { get; set; }

        public bool TrustedConnection { get; set; }

        public bool Encrypt { get; set; }

        public bool TrustServerCertificate { get; set; }

        public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

        public CaseInsensitiveDictionary GetConnectionStringProperties()
        {
            var result = new CaseInsensitiveDictionary();

            var server = Server;
            var port = Port?.Trim();
            // Port is joined with a comma, the SQL Server host,port form. For example, Server
            // "sqlhost" and Port " 1433 " give "sqlhost,1433". A server that already contains a
            // comma keeps its own port, and an empty server gets no port.
            if (!string.IsNullOrEmpty(port) && !string.IsNullOrEmpty(server) && !server.Contains(','))
                server = server + "," + port;

            result.AddNotNull("server", server);
            // With integrated security, User and Password are not added even when they are set.
            if (TrustedConnection)
                result.AddNotNull("Trusted_connection", "true");
            else
            {
                result.AddNotNull("User Id", User);
                result.AddNotNull("Password", Password);
            }

            // This is the database the connection opens in; the provider's Azure path may append a
            // Database pair after these properties.
            result.AddNotNull("Initial Catalog", InitialCatalog);
            result.AddNotNull("Application Name", ApplicationName);
            result.AddNotNull("Connect Timeout", ConnectionTimeoutSec);
            // A false flag adds no key, so the driver's own default applies instead of an explicit
            // false.
            if (Encrypt)
                result.AddNotNull(nameof(Encrypt), true);

            if (TrustServerCertificate)
                result.AddNotNull(nameof(TrustServerCertificate), true);

            if (OptionalSettings != null)
                foreach (var optionalSettings in OptionalSettings)
                    result.AddNotNull(optionalSettings.Key, optionalSettings.Value);

            return result;
        }
    }
}
