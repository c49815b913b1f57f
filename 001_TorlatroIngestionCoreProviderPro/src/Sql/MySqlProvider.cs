/*
 * Connects to MySQL through MySqlConnector and offers the server's non-system databases as
 * choosable options. OpenConnection builds a connection string from the options' properties and
 * opens it. Any open failure becomes one exception carrying up to three levels of messages.
 * CreateCommand gives each command the configured command timeout. GetOptions passes the list
 * query to the shared name-options helper under the single source declared here.
 */
using System.Text;
using System.Threading;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using MySqlConnector;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MySqlProvider : SqlAbstractProvider<MySqlConnection, MySqlDataReader, MySqlTransaction>,
        IProvideOptions
    {
        /// <summary>
        /// Supplies the connection-string properties and the per-command timeout.
        /// </summary>
        private readonly MySqlProviderProviderConnectionOptions _connectionOptions;
        public const string Key = "core_mysql";
        public const string Version = "1.0.0";

        // The server's choosable databases — the server's own (system) ones excluded.
        public const string ListOptionsSql =
            "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA " +
            "WHERE SCHEMA_NAME NOT IN " +
            "('mysql','information_schema','performance_schema','sys') " +
            "ORDER BY SCHEMA_NAME";

        public MySqlProvider(MySqlProviderProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override DatabaseProviderSettings Settings { get; }

        /// <summary>
        /// A new array is built on each read; its single entry is the same name that GetOptions
        /// hands to GetNameOptions.
        /// </summary>
        public IReadOnlyCollection<string> OptionSources => new[] { "sql.databases" };

        public Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
            IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
            => GetNameOptions(source, "sql.databases", ListOptionsSql, ct);

        /// <summary>
        /// Properties are joined as key=value pairs, with values quoted as the connection string
        /// format requires.
        /// </summary>
        protected override async Task<MySqlConnection> OpenConnection(CancellationToken ct)
        {
            // Used only to format key=value pairs; no keyword is checked against MySQL's list at
            // this point.
            var connectionStringBuilder = new System.Data.Common.DbConnectionStringBuilder();
            var connectionStringProperties = _connectionOptions.GetConnectionStringProperties();
            foreach (var connectionStringProperty in connectionStringProperties)
                connectionStringBuilder[connectionStringProperty.Key] = connectionStringProperty.Value;

            var connection = new MySqlConnection(connectionStringBuilder.ToString());

            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception innerException)
            {
                // The caught exception is not attached as InnerException, so only the message
                // texts survive.
                throw new Exception(
                    $"Cannot open connection to MySql: {innerException.Message} {innerException.InnerException?.Message} {innerException.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        protected override System.Data.Common.DbCommand CreateCommand()
        {
            var command = (System.Data.Common.DbCommand)Connection.CreateCommand();
            // Read from the options each time, so a changed CommandTimeout affects only commands
            // created afterwards.
            command.CommandTimeout = _connectionOptions.CommandTimeout;

            return command;
        }
    }
}
