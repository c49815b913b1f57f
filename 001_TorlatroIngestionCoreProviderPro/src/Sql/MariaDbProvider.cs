/*
 * Connects to MariaDB through MySqlConnector and offers the server's non-system databases as
 * choosable options. OpenConnection turns the options' properties into a connection string and
 * opens it. Any open failure becomes one exception whose message joins up to three levels of inner
 * messages. CreateCommand gives each command made on the open connection the configured command
 * timeout. GetOptions passes the list query to the shared name-options helper under the one source
 * the provider declares.
 */
using System.Text;
using System.Threading;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using MySqlConnector;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MariaDbProvider : SqlAbstractProvider<MySqlConnection, MySqlDataReader, MySqlTransaction>, IProvideOptions
    {
        /// <summary>
        /// Supplies both the connection-string properties and the per-command timeout.
        /// </summary>
        private readonly MariaDbProviderConnectionOptions _connectionOptions;
        public const string Key = "core_mariadb";

        // Same databases-list query as MySql (see MySqlProvider comment).
        public const string ListOptionsSql =
            "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA " +
            "WHERE SCHEMA_NAME NOT IN " +
            "('mysql','information_schema','performance_schema','sys') " +
            "ORDER BY SCHEMA_NAME";

        public MariaDbProvider(MariaDbProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override DatabaseProviderSettings Settings { get; }

        /// <summary>
        /// A new array is built on each read; its single entry is the same source name that
        /// GetOptions passes on to GetNameOptions.
        /// </summary>
        public IReadOnlyCollection<string> OptionSources =>
            new[] { "sql.databases" };

        public Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
            IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
            => GetNameOptions(source, "sql.databases", ListOptionsSql, ct);

        /// <summary>
        /// Joins every property as key=value, with values quoted where needed, so a value holding
        /// ';' or '=' stays one value.
        /// </summary>
        protected override async Task<MySqlConnection> OpenConnection(CancellationToken ct)
        {
            // DbConnectionStringBuilder is used only to format the pairs, so no keyword is checked
            // against MariaDB's list at this point.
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
                // The caught exception is not attached as InnerException, so only its message text
                // and the messages of two inner levels survive.
                throw new Exception(
                    $"Cannot open connection to MariaDB: {innerException.Message} {innerException.InnerException?.Message} {innerException.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        protected override System.Data.Common.DbCommand CreateCommand()
        {
            var command = (System.Data.Common.DbCommand)Connection.CreateCommand();
            // The value is read from the options each time, so a changed CommandTimeout affects
            // only commands created after the change.
            command.CommandTimeout = _connectionOptions.CommandTimeout;

            return command;
        }
    }
}
