/*
 * Connects to Oracle through ODP.NET, lists schemas that own tables as options, and treats
 * changing database as changing the session's current schema. ChangeDatabase stores the schema
 * name and reconnects. OpenConnection then runs ALTER SESSION SET CURRENT_SCHEMA on the new
 * connection, so unqualified names resolve in that schema. CreateCommand sets the query timeout
 * and the LONG fetch size on each command.
 */
using System.Data.Common;
using System.Text;
using System.Threading;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Oracle.ManagedDataAccess.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class OracleSqlProvider : SqlAbstractProvider<OracleConnection, OracleDataReader, OracleTransaction>,
        IProvideOptions
    {
        private readonly OracleProviderConnectionOptions _connectionOptions;
        /// <summary>
        /// Null until ChangeDatabase runs. While it is null, no ALTER SESSION is issued and the
        /// session keeps the login user's default schema.
        /// </summary>
        private string _currentSchema;
        public const string Key = "core_oracle";
        public const string Version = "1.0.0";

        // Schema names holding at least one table (all_tables reaches every schema the
        // connection user may read), minus the Oracle-maintained system schemas ALL_USERS flags.
        public const string ListOptionsSql =
            "SELECT DISTINCT t.OWNER FROM ALL_TABLES t JOIN ALL_USERS u ON u.USERNAME = t.OWNER " +
            "WHERE u.ORACLE_MAINTAINED = 'N' ORDER BY t.OWNER";

        public OracleSqlProvider(OracleProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override DatabaseProviderSettings Settings { get; }

        /// <summary>
        /// The single entry is the same source name that GetOptions hands to GetNameOptions.
        /// </summary>
        public IReadOnlyCollection<string> OptionSources => new[] { "sql.schemas" };

        public Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
            IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
            => GetNameOptions(source, "sql.schemas", ListOptionsSql, ct);

        protected override async Task<OracleConnection> OpenConnection(CancellationToken ct)
        {
            var connectionStringBuilder = new StringBuilder();
            // This runs before the try below, so its ArgumentException for a missing SID and
            // service name reaches the caller unwrapped.
            var connectionStringProperties = _connectionOptions.GetConnectionStringProperties();
            foreach (var connectionStringProperty in connectionStringProperties)
                DbConnectionStringBuilder.AppendKeyValuePair(connectionStringBuilder,
                    connectionStringProperty.Key, connectionStringProperty.Value);

            var connection = new OracleConnection(connectionStringBuilder.ToString());

            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception innerException)
            {
                throw new Exception(
                    $"Cannot open connection to Oracle: {innerException.Message} {innerException.InnerException?.Message} {innerException.InnerException?.InnerException?.Message}");
            }

            if (_currentSchema != null)
            {
                using var schemaCommand = connection.CreateCommand();
                schemaCommand.CommandText =
                    $"ALTER SESSION SET CURRENT_SCHEMA = \"{_currentSchema.Replace("\"", "\"\"")}\"";
                // Runs before the connection is returned, so the first command issued on it
                // already resolves names in the schema.
                await schemaCommand.ExecuteNonQueryAsync(ct);
            }

            return connection;
        }

        protected override System.Data.Common.DbCommand CreateCommand()
        {
            var command = Connection.CreateCommand();
            command.CommandTimeout = _connectionOptions.QueryTimeoutSec;
            // -1 tells ODP.NET to fetch whole LONG and LONG RAW values; a configured
            // InitialLongFetchSize replaces it.
            command.InitialLONGFetchSize = _connectionOptions.InitialLongFetchSize ?? -1;

            return command;
        }

        /// <summary>
        /// Remembers the name as the session's current schema, then reconnects; every connection
        /// opened afterwards sets CURRENT_SCHEMA to it.
        /// </summary>
        public override async Task ChangeDatabase(string databaseName)
        {
            await Close();
            // Must be set between Close and Open, because OpenConnection reads it to issue the
            // ALTER SESSION.
            _currentSchema = databaseName;
            await Open();
        }
    }
}
