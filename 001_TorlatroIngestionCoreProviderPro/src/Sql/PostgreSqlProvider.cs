/*
 * Lists PostgreSQL databases and schemas as selectable options, scopes discovery queries to the
 * schemas selected for the current database, and opens Npgsql connections for the base SQL
 * provider. All connection parameters live in one mutable options object. GetOptions and
 * ChangeDatabase rewrite its Database, and BuildConnectionString reads it on every OpenConnection,
 * so a connection uses whichever database was set last. Schema listing points the options at the
 * requested database and restores the previous value afterwards.
 */
using System.Data.Common;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Npgsql;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Provider for <see href="https://www.postgresql.org/"/> database.
/// </summary>
public sealed class PostgreSqlProvider : SqlAbstractProvider<NpgsqlConnection, NpgsqlDataReader, NpgsqlTransaction>, IProvideOptions, IQueryScopeProvider
{
    public const string Key = "core_postgresql";
    public const string Version = "1.0.0";

    /// <summary>
    /// Shared and mutated: Database is changed by GetOptions and ChangeDatabase and read back when
    /// the connection string is built.
    /// </summary>
    private readonly PostgreSqlProviderConnectionOptions _connectionOptions;

    public PostgreSqlProvider(PostgreSqlProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
    {
        _connectionOptions = connectionOptions;
        Settings = settings;
    }

    public override DatabaseProviderSettings Settings { get; }

    /// <summary>
    /// Columns are read by position in MapOptionRow: 0 is the name, 1 is CONNECT privilege and 2 is
    /// whether connections are allowed, both cast to int. Template databases are excluded.
    /// </summary>
    public const string ListOptionsSql =
        "SELECT datname, has_database_privilege(datname,'CONNECT')::int AS has_access, datallowconn::int AS allow_conn "
        + "FROM pg_database WHERE NOT datistemplate ORDER BY datname";

    public const string NotAcceptingConnectionsState = "not accepting connections";

    /// <summary>
    /// Database used to enumerate instance-wide options when no database is configured.
    /// </summary>
    private const string DefaultListingDatabase = "postgres";

    public IReadOnlyCollection<string> OptionSources => ["sql.databases", "sql.schemas"];

    public async Task<IReadOnlyList<ProviderOption>> GetOptions(
        string source,
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken ct)
    {
        if (source == "sql.schemas")
        {
            // The requested database is taken from the parameters and used both to run the query
            // and to qualify each schema option.
            var database = SqlOptionSources.RequireDatabase(parameters);
            // Saved so the finally block can put the configured database back, whether the listing
            // succeeds or throws.
            var startDatabase = _connectionOptions.Database;

            try
            {
                return await GetMappedOptions(source, "sql.schemas", ListSchemasSql, row => MapSchemaRow(database, row), ct, database);
            }
            finally
            {
                _connectionOptions.Database = startDatabase;
            }
        }

        // With no configured database, instance-wide listing connects to the default maintenance
        // database. This value is not restored afterwards.
        if (string.IsNullOrWhiteSpace(_connectionOptions.Database))
            _connectionOptions.Database = DefaultListingDatabase;

        return await GetMappedOptions(source, "sql.databases", ListOptionsSql, MapOptionRow, ct);
    }

    /// <summary>
    /// Internal and temporary namespaces are dropped. Column 1 is the USAGE privilege, read by
    /// MapSchemaRow.
    /// </summary>
    public const string ListSchemasSql =
        "SELECT nspname AS name, has_schema_privilege(nspname, 'USAGE') AS has_access "
        + "FROM pg_namespace "
        + "WHERE nspname NOT IN ('pg_toast', 'pg_catalog', 'information_schema') "
        + "AND nspname NOT LIKE 'pg_temp%' AND nspname NOT LIKE 'pg_toast_temp%' "
        + "ORDER BY nspname";

    public static ProviderOption? MapSchemaRow(string database, object?[] row)
    {
        var name = row[0]?.ToString();
        return string.IsNullOrEmpty(name) ? null : SqlOptionSources.ToSchemaOption(database, name, SqlOptionSources.IsTrue(row[1]));
    }

    /// <summary>
    /// Row checks run in order, so a database that refuses connections reports notOnline even when
    /// access is also missing. For example, ["sales", 1, 0] gives notOnline, ["sales", 0, 1] gives
    /// noAccess, and ["sales", 1, 1] gives a plain option whose last argument is true.
    /// </summary>
    public static ProviderOption? MapOptionRow(object?[] row)
    {
        var name = row[0]?.ToString();
        if (string.IsNullOrEmpty(name))
            return null;

        if (!SqlOptionSources.IsTrue(row[2]))
            return SqlOptionSources.ToOption(name, "notOnline", NotAcceptingConnectionsState);

        if (!SqlOptionSources.IsTrue(row[1]))
            return SqlOptionSources.ToOption(name, "noAccess", null);

        return SqlOptionSources.ToOption(name, null, null, true);
    }

    /// <summary>
    /// Selected schemas are database-qualified, so they are first narrowed to the given database.
    /// For example, ["sales.public", "hr.x"] with database "sales" gives ["public"], which is then
    /// injected into the query.
    /// </summary>
    public string ScopeQuery(string queryText, string database)
        => PostgreSqlSchemaScope.Inject(queryText, QualifiedSchemaScope.SchemasFor(Settings.Schemas, database, Settings.Databases));

    internal string BuildConnectionString()
    {
        var builder = new StringBuilder();
        var filteredProperties = _connectionOptions.GetConnectionStringProperties();

        foreach (var property in filteredProperties)
        {
            // Every value is quoted where needed, so ';', '=' or quotes stay within it.
            DbConnectionStringBuilder.AppendKeyValuePair(builder, property.Key, property.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Opens the connection. When the database named after the user does not exist, the connection is returned without failing.
    /// </summary>
    /// <returns> Opened connection, or the unopened connection when the user's database does not exist.</returns>
    protected override async Task<NpgsqlConnection> OpenConnection(CancellationToken ct)
    {
        // The connection string is rebuilt here, so it picks up any Database change made since the
        // last open.
        NpgsqlConnection connection = new(BuildConnectionString());

        try
        {
            await connection.OpenAsync(ct);

            return connection;
        }
        catch (PostgresException postGreEx)
        {
            // Only SQLSTATE 3D000 (database does not exist) with a message naming the configured
            // user's database is tolerated, and the unopened connection is returned. Any other
            // PostgreSQL error is rethrown as a plain Exception carrying up to two inner messages.
            if (postGreEx.SqlState == "3D000" && postGreEx.MessageText.Equals($"database \"{_connectionOptions.User}\" does not exist")) //Connectiong to user db.
                return connection;

            throw new Exception($"Cannot open connection to PostgreSql: {postGreEx.Message} {postGreEx.InnerException?.Message} {postGreEx.InnerException?.InnerException?.Message}");
        }
    }

    protected override DbCommand CreateCommand()
    {
        var command = Connection.CreateCommand();
        command.CommandTimeout = _connectionOptions.QueryTimeoutSec;
        // Npgsql then returns every column as text rather than as typed values.
        command.AllResultTypesAreUnknown = true;
        return command;
    }

    public override Task ChangeDatabase(string databaseName) => ChangeDatabase(databaseName, CancellationToken.None);

    /// <summary>
    /// Close must run before Database changes and Open after it, because Open builds its connection
    /// string from the options at that moment.
    /// </summary>
    protected internal override async Task ChangeDatabase(string databaseName, CancellationToken ct)
    {
        await Close();
        _connectionOptions.Database = databaseName;
        await Open(ct);
    }
}
