/*
 * Builds Oracle connection-string properties. The Data Source is either given directly or
 * assembled as a TCP connect descriptor. Credentials come next, then the timeout and any optional
 * settings.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class OracleProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
    {
        public string DataSource { get; set; }

        public string SID { get; set; }

        public string ServiceName { get; set; }

        public string Server { get; set; }

        public string Port { get; set; }

        public string User { get; set; }

        [SensitiveInfo] public string Password { get; set; }

        public int? ConnectionTimeoutSec { get; set; }

        public int QueryTimeoutSec { get; set; }

        public bool TrustedConnection { get; set; }

        /// <summary>
        /// Not part of the connection string; OracleSqlProvider.CreateCommand copies it to each
        /// command and uses -1 when it is null.
        /// </summary>
        public int? InitialLongFetchSize { get; set; }

        public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

        public CaseInsensitiveDictionary GetConnectionStringProperties()
        {
            var result = new CaseInsensitiveDictionary();

            string dataSource;
            // A non-blank DataSource is used as it is, and SID, ServiceName, Server and Port are
            // then ignored.
            if (!string.IsNullOrWhiteSpace(DataSource))
                dataSource = DataSource;
            else
            {
                // Thrown while the connection string is being built, so the caller sees it before
                // any connection attempt.
                if (string.IsNullOrWhiteSpace(SID) && string.IsNullOrWhiteSpace(ServiceName))
                    throw new ArgumentException("Fill in SID or Service name.");

                // SID takes precedence when both SID and ServiceName are filled in.
                var serviceIdentifier =
                    !string.IsNullOrWhiteSpace(SID) ? "SID=" + SID : "SERVICE_NAME=" + ServiceName;

                // Example: Server "db1", Port "1521" and SID "ORCL" give
                // (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SID=ORCL))).
                dataSource =
                    $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={Server})(PORT={Port}))(CONNECT_DATA=({serviceIdentifier})))";
            }

            result.AddNotNull("Data Source", dataSource);
            // With a trusted connection, User and Password are left out; ODP.NET takes "/" as the
            // user for operating-system authentication.
            if (TrustedConnection)
                result.AddNotNull("User Id", "/");
            else
            {
                result.AddNotNull("User Id", User);
                result.AddNotNull("Password", Password);
            }

            // The property is nullable, so an unset timeout reaches AddNotNull as null rather than
            // as zero.
            result.AddNotNull("Connect Timeout", ConnectionTimeoutSec);
            if (OptionalSettings != null)
                foreach (var optionalSettings in OptionalSettings)
                    result.AddNotNull(optionalSettings.Key, optionalSettings.Value);

            return result;
        }
    }
}
