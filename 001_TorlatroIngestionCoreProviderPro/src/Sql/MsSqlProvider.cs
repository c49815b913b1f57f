/*
 * Connects to SQL Server or Azure SQL, lists databases and schemas for a cascading picker, and
 * narrows catalog queries to the configured schemas. Open detects the edition and caches it in
 * _isAzureSql, and that flag decides how ChangeDatabase moves between databases. Plain SQL Server
 * switches in place on the live connection. In other cases the provider closes, stores
 * _databaseName and reopens, and BuildConnectionString adds that name to the connection string.
 * GetOptions opens, retargets, reads rows, then closes and restores the database name in a finally
 * block, so later work builds its connection for the starting database again.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.Data.SqlClient;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MsSqlProvider : SqlAbstractProvider<SqlConnection, SqlDataReader, SqlTransaction>,
        IProvideOptions, IQueryScopeProvider
    {
        /// <summary>
        /// Source of the connection-string properties and of the query timeout set on each command.
        /// </summary>
        private readonly MsSqlProviderConnectionOptions _connectionOptions;
        public const string Key = "core_sql_server";
        public const string Version = "1.0.0";
        /// <summary>
        /// Null until a real Open has run the edition query; true means Azure SQL. It is never
        /// reset here, so the answer stays cached across Close and reopen.
        /// </summary>
        private bool? _isAzureSql;
        /// <summary>
        /// The database chosen by the last reconnecting ChangeDatabase. BuildConnectionString reads
        /// it only when _isAzureSql is true.
        /// </summary>
        private string _databaseName;

        public MsSqlProvider(MsSqlProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        /// <summary>Replaces Open() — connects the stand-in without reading system tables.</summary>
        internal Func<CancellationToken, Task> OpenOverride { get; set; }

        /// <summary>
        /// Settable, so the edition can be given before Open; a non-null value makes Open skip the
        /// edition query.
        /// </summary>
        internal bool? IsAzureSql
        {
            get => _isAzureSql;
            set => _isAzureSql = value;
        }

        internal string CurrentDatabaseName => _databaseName;

        public override async Task Open(CancellationToken ct = default)
        {
            // When set, both base.Open and the edition check are skipped, so _isAzureSql keeps
            // whatever value it already had.
            if (OpenOverride != null)
            {
                await OpenOverride(ct);
                return;
            }

            await base.Open(ct);

            // ReSharper disable once ConstantConditionalAccessQualifier
            if (_isAzureSql == null)
                _isAzureSql = await GetIsAzureSql();
        }

        public override DatabaseProviderSettings Settings { get; }

        /// <inheritdoc />
        /// <remarks>
        /// Injects the configured schemas (and sibling databases) as predicates against the
        /// yielded fields' CATALOG_NAME/TABLE_SCHEMA — SQL Server's catalog views are scoped to
        /// the connection's current database, hence QualifiedSchemaScope's same-database rule.
        /// </remarks>
        public string ScopeQuery(string queryText, string database)
            => SqlServerSchemaScope.Inject(
                queryText, QualifiedSchemaScope.SchemasFor(Settings.Schemas, database, Settings.Databases));

        public IReadOnlyCollection<string> OptionSources => SqlServerOptionSources.All;

        /// <inheritdoc />
        /// <remarks>
        /// sqlserver.databases ignores parameters (the cascade's root). sqlserver.schemas
        /// requires a database: ChangeDatabase re-targets the server-level connection at it
        /// first — but only on plain SQL Server. Azure SQL has no cross-database connection
        /// (and per-database logins couldn't read master's sys.databases anyway), so there the
        /// granted database is the config's Initial Catalog itself and its own schemas are
        /// listed; a database that isn't it is refused instead of hitting Azure's opaque
        /// "Cannot switch to database".
        /// </remarks>
        public async Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
            IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
        {
            // Any other source is rejected before a connection is opened.
            if (source != "sqlserver.databases" && source != "sqlserver.schemas")
                throw new NotFoundException($"Unknown option source '{source}'", null);

            var isSchemas = source == "sqlserver.schemas";
            // Only the schemas source needs a database; for the databases source pickedDatabase
            // stays null.
            var pickedDatabase = isSchemas ? SqlOptionSources.RequireDatabase(parameters) : null;

            // Saved so the finally block can put it back after a reconnecting ChangeDatabase has
            // overwritten it.
            var startDatabaseName = _databaseName;
            var rows = new List<(string Name, string State, int? HasAccess)>();
            // Each index stays -1 until the columns callback fills it in from the result's column
            // names; the row callback reads these captured variables.
            var nameIndex = -1;
            var stateIndex = -1;
            var accessIndex = -1;

            // Checked first, so a request that is already cancelled opens no connection.
            ct.ThrowIfCancellationRequested();
            try
            {
                try
                {
                    await Open(ct);

                    // For schemas, the provider switches to the picked database, because
                    // sys.schemas covers only the current database. For databases on Azure SQL it
                    // switches to master. On plain SQL Server the databases list runs on the
                    // connection as it was opened.
                    if (isSchemas)
                        await ChangeDatabase(pickedDatabase, ct);
                    else if (_isAzureSql == true)
                        await ChangeDatabase("master", ct); // Azure SQL: list the logical server's databases.

                    // In the schemas query, has_access is 1 when the user holds SELECT on the
                    // schema or the schema holds at least one user-created object; fixed database
                    // roles, guest, INFORMATION_SCHEMA and sys are left out. In the databases
                    // query, database_id > 4 leaves out master, tempdb, model and msdb.
                    await FetchQueryCancellable(isSchemas
                            ? "SELECT s.name AS name, " +
                              "CASE WHEN HAS_PERMS_BY_NAME(QUOTENAME(s.name), 'SCHEMA', 'SELECT') = 1 " +
                              "OR EXISTS (SELECT 1 FROM sys.objects o WHERE o.schema_id = s.schema_id " +
                              "AND o.is_ms_shipped = 0) THEN 1 ELSE 0 END AS has_access " +
                              "FROM sys.schemas s WHERE s.name NOT IN " +
                              "('db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', " +
                              "'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', " +
                              "'db_denydatawriter', 'guest', 'INFORMATION_SCHEMA', 'sys') ORDER BY s.name"
                            : "SELECT name, state_desc, HAS_DBACCESS(name) AS has_access FROM sys.databases " +
                              "WHERE database_id > 4 ORDER BY name",
                        row =>
                        {
                            var name = row[nameIndex]?.ToString();
                            // Rows with a null or empty name are dropped and never become options.
                            if (!string.IsNullOrEmpty(name))
                            {
                                // The schemas query has no state_desc column, so there stateIndex
                                // is -1 and every state is an empty string.
                                var state = stateIndex >= 0 ? row[stateIndex]?.ToString() ?? string.Empty : string.Empty;
                                // A SQL NULL or null value maps to null; any other value goes
                                // through Convert.ToInt32, so 1 and 0 come through unchanged.
                                int? hasAccess = row[accessIndex] is null or DBNull
                                    ? null
                                    : Convert.ToInt32(row[accessIndex]);
                                rows.Add((name, state, hasAccess));
                            }

                            return Task.CompletedTask;
                        },
                        columns =>
                        {
                            // Names match case-insensitively. ColumnIndex uses First, so a missing
                            // column throws instead of leaving the index at -1.
                            nameIndex = ColumnIndex(columns, "name");
                            stateIndex = isSchemas ? -1 : ColumnIndex(columns, "state_desc");
                            accessIndex = ColumnIndex(columns, "has_access");
                        }, ct);
                }
                finally
                {
                    // Back to the preview database, so the panel keeps assigning against it.
                    await Close();
                    // Restored after Close, so the next Open on Azure SQL builds its connection
                    // string for the starting database. The connection is left closed.
                    _databaseName = startDatabaseName;
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Once the token is cancelled, any failure, including a wrapped open error, is
                // rethrown as an OperationCanceledException for that token.
                throw new OperationCanceledException(ct);
            }

            // Schemas are sorted again on the client with an ordinal, case-insensitive comparison,
            // so "dbo", "Sales", "staging" come out in that order whatever the server collation
            // is.
            return isSchemas
                ? rows.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(row => SqlServerOptionSources.ToSchemaOption(pickedDatabase, row.Name, row.HasAccess))
                    .ToList()
                : SqlServerOptionSources.ToOptions(rows);
        }

        /// <summary>
        /// Maps a column name of the options query to its column index.
        /// </summary>
        private static int ColumnIndex(IReadOnlyCollection<JsonMetadataColumn> columns, string name)
            => columns.First(column => string.Equals(column.ColumnName, name,
                StringComparison.OrdinalIgnoreCase)).ColumnId;

        internal string BuildConnectionString()
        {
            var connectionStringBuilder = new StringBuilder();
            var connectionStringProperties = _connectionOptions.GetConnectionStringProperties();
            foreach (var connectionStringProperty in connectionStringProperties)
            {
                // AppendKeyValuePair quotes a value that holds separators or quotes, so that value
                // stays one value.
                DbConnectionStringBuilder.AppendKeyValuePair(connectionStringBuilder,
                    connectionStringProperty.Key, connectionStringProperty.Value);
                // The trailing ';' also separates the last property from the Database pair
                // appended below.
                connectionStringBuilder.Append(';');
            }

            // On Azure SQL the database is chosen at connect time, so it is appended after all
            // configured properties. For example, the name my"db becomes Database = "my""db", with
            // the inner quote doubled. On plain SQL Server, or while the edition is still unknown,
            // nothing is added.
            if (_isAzureSql == true && !string.IsNullOrWhiteSpace(_databaseName))
                connectionStringBuilder.Append($"Database = \"{_databaseName.Replace("\"", "\"\"")}\"");

            return connectionStringBuilder.ToString();
        }

        protected override async Task<SqlConnection> OpenConnection(CancellationToken ct)
        {
            var connectionString = BuildConnectionString();
            var connection = new SqlConnection(connectionString);

            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception innerException)
            {
                // Only the messages of the caught exception and of two inner levels are carried
                // into the new exception; the exception object itself is not kept.
                throw new Exception(
                    $"Cannot open connection to MsSql: {innerException.Message} {innerException.InnerException?.Message} {innerException.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        /// <summary>
        /// Forwards with CancellationToken.None, so this path cannot be cancelled.
        /// </summary>
        public override Task ChangeDatabase(string databaseName) =>
            ChangeDatabase(databaseName, CancellationToken.None);

        // Cancellation-aware overload (DataCatalog's cascade hands its token over): on Azure
        // SQL it reconnects through Open(ct), so the re-prepare — and an options request
        // abandoned mid-flight — observes the token too.
        protected internal override async Task ChangeDatabase(string databaseName, CancellationToken ct)
        {
            // Only an edition known to be plain SQL Server switches in place. True, and also null
            // before the first Open, go through close, store and reopen.
            if (_isAzureSql == false)
            {
                await base.ChangeDatabase(databaseName);
                return;
            }

            await Close();
            // Must be set between Close and Open, because BuildConnectionString reads it while the
            // new connection is being opened.
            _databaseName = databaseName;
            await Open(ct);
        }

        protected override System.Data.Common.DbCommand CreateCommand()
        {
            var command = base.CreateCommand();
            // QueryTimeoutSec becomes the CommandTimeout of each command made through this method.
            command.CommandTimeout = _connectionOptions.QueryTimeoutSec;

            return command;
        }

        private async Task<bool?> GetIsAzureSql()
        {
            await using var command = Connection.CreateCommand();

            command.CommandText = "select SERVERPROPERTY('Edition')";
            var result = await command.ExecuteScalarAsync();

            // SERVERPROPERTY('Edition') returns "SQL Azure" on Azure SQL Database. Any other
            // edition, or a null result, gives false, so this method never actually returns null.
            return result != null && result.ToString().Equals("sql azure", StringComparison.OrdinalIgnoreCase);
        }
    }
}
