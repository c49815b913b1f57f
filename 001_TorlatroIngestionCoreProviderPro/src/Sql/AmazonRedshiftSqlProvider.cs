/*
 * Reads Redshift metadata through Npgsql on top of the generic SQL provider base. It lists
 * databases and schemas as selectable options, scopes queries to configured schemas, and opens
 * each connection from a fresh data source built from the shared connection options. Switching
 * database closes the connection, writes the new name into those options and reopens, so the
 * options object carries the current database between calls.
 */
using System.Data.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Npgsql;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    /// <summary>
    /// Provider for ingesting metadata from Amazon Redshift. Based on Core PostgreSQL Provider, since both databases use PostgreSQL-compatible wire protocol.
    /// </summary>
    public sealed class AmazonRedshiftSqlProvider : SqlAbstractProvider<NpgsqlConnection, NpgsqlDataReader, NpgsqlTransaction>, IProvideOptions, IQueryScopeProvider
    {
        public const string Key = "core_amazon_redshift";
        public const string Version = "1.0.0";
        /// <summary>
        /// Shared state: ChangeDatabase and GetOptions both write its Database property, and every
        /// OpenConnection reads it again.
        /// </summary>
        private readonly AmazonRedshiftConnectionOptions _connectionOptions;
        // Kept as a field to enable resource release through DisposeAsync when the connection is opened again.
        private NpgsqlDataSource? _dataSource;

        /// <summary>
        /// Lists databases the connection can access.
        /// </summary>
        public const string ListOptionsSql = "SELECT datname, has_database_privilege(datname,'CONNECT') AS has_access FROM pg_database WHERE NOT datistemplate ORDER BY datname";

        /// <summary>
        /// Amazon Redshift relation identity is <em>database.schema.table</em>.
        /// </summary>
        public const string ListSchemasSql = "SELECT nspname AS name, has_schema_privilege(nspname, 'USAGE') AS has_access FROM pg_namespace WHERE nspname NOT IN ('pg_auto_copy', 'pg_catalog', 'information_schema', 'pg_internal') AND nspname NOT LIKE 'pg_temp%' AND nspname NOT LIKE 'pg_toast%' AND nspowner != 1 ORDER BY nspname";

        public AmazonRedshiftSqlProvider(AmazonRedshiftConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override DatabaseProviderSettings Settings { get; }
        public IReadOnlyCollection<string> OptionSources => ["sql.databases", "sql.schemas"];

        public async Task<IReadOnlyList<ProviderOption>> GetOptions(string source, IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
        {
            // Every source other than sql.schemas, including unrecognised ones, is handed to
            // GetMappedOptions with the database query and no target database.
            if (source != "sql.schemas")
            {
                return await GetMappedOptions(source, "sql.databases", ListOptionsSql, MapOptionRow, ct, null);
            }

            // Schema listing needs a database parameter and remembers the configured database
            // first, because ChangeDatabase writes that property.
            var database = SqlOptionSources.RequireDatabase(parameters);
            var startDatabase = _connectionOptions.Database;
            try
            {
                return await GetMappedOptions(source, "sql.schemas", ListSchemasSql, row => MapSchemaRow(database, row), ct, database);
            }
            finally
            {
                // Restores the remembered database on the options even when the listing throws, so
                // later connections built from them target the original database again.
                _connectionOptions.Database = startDatabase;
            }
        }

        /// <summary>
        /// Expects row[0] as the schema name and row[1] as the access flag, in the order
        /// ListSchemasSql selects them; a null or empty name gives null.
        /// </summary>
        public static ProviderOption? MapSchemaRow(string database, object[] row)
        {
            var name = row[0]?.ToString();
            return name is { Length: > 0 } ? SqlOptionSources.ToSchemaOption(database, name, SqlOptionSources.IsTrue(row[1])) : null;
        }

        public static ProviderOption? MapOptionRow(object[] row)
        {
            var name = row[0]?.ToString();
            if (name is not { Length: > 0 })
            {
                return null;
            }

            // Databases without access are still returned, but with the noAccess marker and false
            // instead of true.
            return SqlOptionSources.IsTrue(row[1]) ? SqlOptionSources.ToOption(name, null, null, true) : SqlOptionSources.ToOption(name, "noAccess", null, false);
        }

        /// <summary>
        /// Picks the schemas configured for this database from the settings and injects them into
        /// the query text.
        /// </summary>
        public string ScopeQuery(string queryText, string database) =>
            RedshiftSchemaScope.Inject(queryText, QualifiedSchemaScope.SchemasFor(Settings.Schemas, database, Settings.Databases));

        protected override async Task<NpgsqlConnection> OpenConnection(CancellationToken ct)
        {
            // Each open builds a new data source, so the previous one is disposed first rather
            // than left alive.
            if (_dataSource is not null)
            {
                await _dataSource.DisposeAsync();
            }

            _dataSource = new NpgsqlDataSourceBuilder(_connectionOptions.BuildConnectionString())
                // Avoids NotSupportedException in Redshift when connectors query unsupported system catalogs for composite type information.
                .ConfigureTypeLoading(typeLoading => typeLoading.EnableTypeLoading(false))
                .Build();

            var connection = _dataSource.CreateConnection();
            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception e)
            {
                // The failed connection is disposed before the error is rethrown; the new message
                // joins the text of the exception and up to two inner levels.
                await connection.DisposeAsync();
                throw new Exception($"Cannot open connection: {e.Message} {e.InnerException?.Message} {e.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        protected override DbCommand CreateCommand()
        {
            var cmd = base.CreateCommand();
            // Every command gets the query timeout in seconds from the options.
            cmd.CommandTimeout = _connectionOptions.QueryTimeoutSec;
            return cmd;
        }

        public override Task ChangeDatabase(string databaseName)
        {
            return ChangeDatabase(databaseName, CancellationToken.None);
        }

        protected internal override async Task ChangeDatabase(string databaseName, CancellationToken ct)
        {
            // Order matters: Open builds the connection string from the options, so Database must
            // be written after the old connection closes and before Open runs.
            await Close();
            _connectionOptions.Database = databaseName;
            await Open(ct);
        }
    }
}
