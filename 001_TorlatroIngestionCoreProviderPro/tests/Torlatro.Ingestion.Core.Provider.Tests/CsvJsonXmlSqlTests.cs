/*
 * Tests the CSV, JSON and XML file providers against files written to a temporary folder, and the
 * SQL providers against live PostgreSQL and MariaDB servers named by the TEST_PG_CONNECTION and
 * TEST_MARIADB_CONNECTION environment variables. SQL Server, Oracle, Teradata and Snowflake get
 * offline checks of connection strings, scoping and option sources. File rows are gathered through
 * Read and database rows through Fetch. The instance's random suffix names every schema or table a
 * test creates. Each creator helper queues a drop action in _cleanups, and Dispose runs those
 * before it deletes the temporary folder.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Newtonsoft.Json;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Snowflake.Data.Client;
using Teradata.Client.Provider;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Csv;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Providers.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Core.Provider.Providers.Xml;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class CsvJsonXmlSqlTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes its files into a folder of
    /// its own.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("file-providers").FullName;
    /// <summary>
    /// The "N" format has no hyphens, so the eight characters are hex digits only and can go into
    /// DDL unquoted as part of a schema or table name.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];
    private readonly List<Func<Task>> _cleanups = [];

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on each queued async drop in turn, in the order the
        // helpers registered them.
        foreach (var cleanup in _cleanups)
            cleanup().GetAwaiter().GetResult();
        // The recursive delete also removes the CSV, JSON and XML files the tests wrote.
        Directory.Delete(_folder, true);
    }

    // Built as ProviderFactory builds them: options JSON with its optional-settings overrides,
    // settings JSON or the default.
    private static TOptions Options<TOptions>(object options)
    {
        // The JSON round trip turns an anonymous object into the typed options, so its property
        // names must match the options' JSON names. ApplyOverrides then folds OptionalSettings
        // into the typed properties. In the Snowflake test, Warehouse "WH1" becomes "WH2" this
        // way.
        var result = JsonConvert.DeserializeObject<TOptions>(JsonConvert.SerializeObject(options))!;
        if (result is IHasOptionalSettings hasOptionalSettings)
            OptionalSettingsOverrideHelper.ApplyOverrides(hasOptionalSettings);
        return result;
    }

    /// <summary>
    /// A null argument gives the deserializer an empty string, and when deserialization yields null
    /// the ?? supplies DatabaseProviderSettings.Default.
    /// </summary>
    private static DatabaseProviderSettings Settings(object? settings = null) =>
        JsonConvert.DeserializeObject<DatabaseProviderSettings>(settings is null ? string.Empty : JsonConvert.SerializeObject(settings))
        ?? DatabaseProviderSettings.Default;

    /// <summary>
    /// Drains the provider's async row stream into a list. The message type selects the file and
    /// the query lists the fields. The Input stub exists only because QueryRequest needs a run
    /// context.
    /// </summary>
    private static async Task<List<object?[]>> Read(IFileDataProvider provider, string messageType, string query)
    {
        var request = new QueryRequest(new Input(), new IngestionQueryVm { MessageType = messageType, Query = query });
        var rows = new List<object?[]>();
        await foreach (var row in provider.FetchQuery(request))
            rows.Add(row);
        return rows;
    }

    /// <summary>
    /// Adapts the callback form of FetchQuery: the first callback collects rows and the second
    /// captures the column metadata. The columns stay empty if the provider never reports them.
    /// </summary>
    private static async Task<(List<object?[]> Rows, IReadOnlyCollection<JsonMetadataColumn> Columns)> Fetch(IDbDataProvider provider, string query)
    {
        var rows = new List<object?[]>();
        IReadOnlyCollection<JsonMetadataColumn> columns = [];
        await provider.FetchQuery(query, row =>
        {
            rows.Add(row);
            return Task.CompletedTask;
        }, x => columns = x);
        return (rows, columns);
    }

    [Fact]
    public async Task CsvReadsIndexAndHeaderFieldsAndRefusesAnUnknownHeader()
    {
        // The file is separated by semicolons and has a blank line between its two data rows. Only
        // two rows are expected back, so the blank line yields no row.
        await File.WriteAllTextAsync(Path.Combine(_folder, "orders.csv"), "Id;Name;Total\n1;Anna;9.5\n\n2;Ben;12\n");
        var provider = new CsvProvider(NullLogger<CsvProvider>.Instance, Options<CsvConnectionOptions>(new { FolderPath = _folder }),
            JsonConvert.DeserializeObject<CsvProviderSettings>("{\"HasHeader\":true}")!);

        // The ".txt" message type still finds orders.csv. The query mixes a header reference
        // {Name} with the 1-based index $3, the Total column, and both values come back as
        // strings.
        var rows = await Read(provider, "orders.txt", "{Name}, $3");

        Assert.Equal([["Anna", "9.5"], ["Ben", "12"]], rows);
        // Header lookup is case-sensitive: {name} does not match the header Name, and the provider
        // throws a plain Exception that names the missing header.
        var error = await Assert.ThrowsAsync<Exception>(() => Read(provider, "orders", "{name}"));
        Assert.Contains("does not contain header with name 'name'", error.Message);
    }

    [Fact]
    public async Task JsonReadsTopLevelObjectsWithNestedValuesAsTextAndMissingFieldsAsNull()
    {
        // The top-level array holds two objects and a bare number; only the objects become rows.
        await File.WriteAllTextAsync(Path.Combine(_folder, "orders.json"),
            """[{"id":1,"name":"Anna","tags":["a","b"]}, 7, {"id":2,"tags":{"x":1}}]""");
        var provider = new JsonProvider(NullLogger<JsonProvider>.Instance, Options<JsonConnectionOptions>(new { FolderPath = _folder }),
            JsonProviderSettings.Default);

        var rows = await Read(provider, "orders", "{id}, {name}, {tags}");

        // Integers arrive as long, and nested arrays or objects come back as compact JSON text. A
        // field the object lacks, such as name in the second item, becomes null.
        Assert.Equal([[1L, "Anna", "[\"a\",\"b\"]"], [2L, null, "{\"x\":1}"]], rows);
    }

    [Fact]
    public async Task XmlReadsEachItemWithFieldsMatchedIgnoringCaseAndMissingFieldsAsNull()
    {
        // The first item has ID, Name and a second field, name. The expected "Anne" shows that,
        // when matching ignores case, the later of two matching elements supplies the value.
        await File.WriteAllTextAsync(Path.Combine(_folder, "orders.xml"),
            "<root><orders><item><ID>1</ID><Name>Anna</Name><name>Anne</name></item><item><id>2</id></item></orders></root>");
        var provider = new XmlProvider(NullLogger<XmlProvider>.Instance, Options<XmlConnectionOptions>(new { FolderPath = _folder }),
            new XmlProviderSettings());

        var rows = await Read(provider, "orders", "{Id}, {NAME}");

        // Every XML value comes back as a string, and the second item's missing name is null.
        Assert.Equal([["1", "Anne"], ["2", null]], rows);
    }

    /// <summary>
    /// Schema A is created unquoted, so PostgreSQL folds it to lower case. Schema B is quoted, so
    /// its upper-case prefix survives, and any later reference to it has to be quoted too. Only A's
    /// orders table gets a row. Both schemas are dropped with CASCADE during Dispose. The returned
    /// Database is the database from the connection string.
    /// </summary>
    private async Task<(string Database, string SchemaA, string SchemaB)> CreatePgSchemas()
    {
        var connectionString = Environment.GetEnvironmentVariable("TEST_PG_CONNECTION")!;
        string schemaA = $"sa_{_suffix}", schemaB = $"SB_{_suffix}";
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using (var command = new NpgsqlCommand(
                         $"CREATE SCHEMA {schemaA}; CREATE SCHEMA \"{schemaB}\"; " +
                         $"CREATE TABLE {schemaA}.orders (id int, total numeric(5,2), paid boolean, note text); " +
                         $"CREATE TABLE \"{schemaB}\".refunds (id int); INSERT INTO {schemaA}.orders VALUES (1, 9.5, true, null)",
                         connection))
            await command.ExecuteNonQueryAsync();

        _cleanups.Add(async () =>
        {
            await using var cleanup = new NpgsqlConnection(connectionString);
            await cleanup.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP SCHEMA {schemaA} CASCADE; DROP SCHEMA \"{schemaB}\" CASCADE", cleanup);
            await drop.ExecuteNonQueryAsync();
        });
        return (connection.Database, schemaA, schemaB);
    }

    /// <summary>
    /// Maps the Npgsql connection string onto the provider's option shape. Port is passed as text,
    /// and optionalSettings becomes OptionalSettings so that Options applies it as overrides.
    /// </summary>
    private static object PgOptions(object? optionalSettings = null)
    {
        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION"));
        return new
        {
            Server = builder.Host, Port = builder.Port.ToString(), User = builder.Username, builder.Password,
            builder.Database, OptionalSettings = optionalSettings,
        };
    }

    /// <summary>
    /// Lists ordinary tables (relkind 'r') outside the system schemas, sorted by schema and then by
    /// table. ScopeQuery narrows it further to the configured schemas.
    /// </summary>
    private const string PgTablesSql =
        "SELECT n.nspname, c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "WHERE c.relkind = 'r' AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast') ORDER BY 1, 2";

    [Fact]
    public async Task PostgreSqlListsOptionsScopesSchemasSwitchesDatabasesAndReadsRowsAsText()
    {
        var (database, schemaA, schemaB) = await CreatePgSchemas();
        var options = Options<PostgreSqlProviderConnectionOptions>(PgOptions());
        // Databases is given as a semicolon-separated string and Schemas as an array of
        // "database.schema" entries. Schema B is configured only under postgres.
        var provider = new PostgreSqlProvider(options,
            Settings(new { Databases = $"{database};postgres", Schemas = new[] { $"{database}.{schemaA}", $"postgres.{schemaB}" } }));

        await provider.TestConnection(CancellationToken.None);
        var databases = await provider.GetOptions("sql.databases", new Dictionary<string, string>(), CancellationToken.None);
        Assert.True(databases.Single(x => x.Value == database).HasChildren);
        // Schema options for the database list both A and B even though B is configured for
        // postgres, so this listing is not filtered by the Schemas setting. Listing also leaves
        // options.Database unchanged.
        var schemas = await provider.GetOptions("sql.schemas", new Dictionary<string, string> { ["database"] = database }, CancellationToken.None);
        Assert.Contains($"{database}.{schemaA}", schemas.Select(x => x.Value));
        Assert.Contains($"{database}.{schemaB}", schemas.Select(x => x.Value));
        Assert.Equal(database, options.Database);

        await provider.Open();
        // Scoping to the test database keeps only the schemas configured for it, so schema B's
        // refunds table is left out and only [schemaA, "orders"] remains.
        var (tables, _) = await Fetch(provider, provider.ScopeQuery(PgTablesSql, database));
        Assert.Equal([[schemaA, "orders"]], tables);
        var (rows, columns) = await Fetch(provider, $"SELECT id, total, paid, note FROM {schemaA}.orders");
        // This provider returns values as PostgreSQL text. numeric(5,2) 9.5 reads as "9.50", true
        // as "t", and SQL NULL stays null.
        Assert.Equal([["1", "9.50", "t", null]], rows);
        Assert.Equal(["id", "total", "paid", "note"], columns.Select(x => x.ColumnName));

        // The switch happens on the open connection, and current_database() confirms it.
        await provider.ChangeDatabase("postgres");
        var (current, _) = await Fetch(provider, "SELECT current_database()");
        Assert.Equal("postgres", current.Single()[0]);
        await provider.Close();

        // ScopeQuery needs no open connection. A query it cannot scope, such as this one with no
        // WHERE clause, raises SchemaScopeNotAppliedException instead of returning the query
        // unscoped.
        Assert.Throws<SchemaScopeNotAppliedException>(() => provider.ScopeQuery("SELECT nspname FROM pg_namespace", database));
    }

    [Fact]
    public void PostgreSqlTrustedConnectionSendsNoCredentialsInAConnectionStringNpgsqlAccepts()
    {
        // With TrustedConnection on, the given user and password must be left out. The database
        // name contains a double quote to test escaping.
        var provider = new PostgreSqlProvider(
            Options<PostgreSqlProviderConnectionOptions>(new { Server = "db1", Port = "5433", User = "u", Password = "p", Database = "sa\"les", TrustedConnection = true }),
            Settings());

        var builder = new NpgsqlConnectionStringBuilder(provider.BuildConnectionString());

        // The port is folded into Host as "db1:5433", and the quoted database name survives the
        // builder's parsing unchanged.
        Assert.Equal(("db1:5433", "sa\"les"), (builder.Host, builder.Database));
        Assert.Null(builder.Username);
        Assert.Null(builder.Password);
    }

    [Fact]
    public async Task RedshiftOnPostgreSqlReadsTypedRowsAndScopesLowerCasedSchemas()
    {
        var (database, schemaA, schemaB) = await CreatePgSchemas();
        // The Redshift provider runs here against PostgreSQL. "SSL Mode" reaches the connection
        // through OptionalSettings, and only schema B is configured.
        var provider = new AmazonRedshiftSqlProvider(
            Options<AmazonRedshiftConnectionOptions>(PgOptions(new Dictionary<string, object> { ["SSL Mode"] = "Disable" })),
            Settings(new { Schemas = new[] { $"{database}.{schemaB}" } }));

        var schemas = await provider.GetOptions("sql.schemas", new Dictionary<string, string> { ["database"] = database }, CancellationToken.None);
        Assert.Contains($"{database}.{schemaB}", schemas.Select(x => x.Value));

        await provider.Open();
        var (rows, columns) = await Fetch(provider, $"SELECT id, total, paid, note FROM {schemaA}.orders");
        // One more system schema name is added to the NOT IN list. Scoping leaves only schema B,
        // so the result is refunds and not schema A's orders.
        var (tables, _) = await Fetch(provider, provider.ScopeQuery(PgTablesSql.Replace("'pg_catalog'", "'pg_auto_copy', 'pg_catalog'"), database));
        await provider.Close();

        // Unlike PostgreSqlProvider, this provider returns typed values: int, decimal 9.50m and
        // bool. The column metadata carries the .NET type.
        Assert.Equal([[1, 9.50m, true, null]], rows);
        Assert.Equal(typeof(int), columns.First().Type);
        Assert.Equal([[schemaB, "refunds"]], tables);
    }

    /// <summary>
    /// Creates one table in the database named by the connection string and queues its DROP for
    /// Dispose.
    /// </summary>
    private async Task<string> CreateMariaDbTable()
    {
        var connectionString = Environment.GetEnvironmentVariable("TEST_MARIADB_CONNECTION")!;
        var table = $"orders_{_suffix}";
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using (var command = new MySqlCommand(
                         $"CREATE TABLE {table} (id INT, total DECIMAL(5,2), paid BOOLEAN, note VARCHAR(10)); INSERT INTO {table} VALUES (1, 9.5, TRUE, NULL)",
                         connection))
            await command.ExecuteNonQueryAsync();

        _cleanups.Add(async () =>
        {
            await using var cleanup = new MySqlConnection(connectionString);
            await cleanup.OpenAsync();
            await using var drop = new MySqlCommand($"DROP TABLE {table}", cleanup);
            await drop.ExecuteNonQueryAsync();
        });
        return table;
    }

    [Theory]
    [InlineData(MySqlProvider.Key)]
    [InlineData(MariaDbProvider.Key)]
    public async Task MySqlFamilyListsDatabasesSwitchesDatabasesAndReadsTypedRows(string key)
    {
        var table = await CreateMariaDbTable();
        var builder = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_MARIADB_CONNECTION"));
        var options = new { builder.Server, Port = builder.Port.ToString(), User = builder.UserID, builder.Password, builder.Database };
        // Both keys run against the same MariaDB server through the shared SqlAbstractProvider
        // base over MySqlConnector types.
        SqlAbstractProvider<MySqlConnection, MySqlDataReader, MySqlTransaction> provider = key == MySqlProvider.Key
            ? new MySqlProvider(Options<MySqlProviderProviderConnectionOptions>(options), Settings())
            : new MariaDbProvider(Options<MariaDbProviderConnectionOptions>(options), Settings());

        await provider.TestConnection(CancellationToken.None);
        // The call goes through the IProvideOptions interface. The listing must include the
        // connection's database and leave out the system database "mysql".
        var databases = await ((IProvideOptions)provider).GetOptions("sql.databases", new Dictionary<string, string>(), CancellationToken.None);
        Assert.Contains(builder.Database, databases.Select(x => x.Value));
        Assert.DoesNotContain("mysql", databases.Select(x => x.Value));

        await provider.Open();
        var (rows, columns) = await Fetch(provider, $"SELECT id, total, paid, note FROM {table}");
        await provider.ChangeDatabase("information_schema");
        var (current, _) = await Fetch(provider, "SELECT DATABASE()");
        await provider.Close();

        // Rows arrive typed, and DbDataTypeName carries the server's type names "INT" and
        // "DECIMAL".
        Assert.Equal([[1, 9.50m, true, null]], rows);
        Assert.Equal(["INT", "DECIMAL"], columns.Take(2).Select(x => x.DbDataTypeName));
        Assert.Equal("information_schema", current.Single()[0]);
    }

    [Fact]
    public void SqlServerScopesSchemasOfTheExecutingDatabaseAndFailsClosedWithoutAnAnchor()
    {
        // Here Databases is an array and Schemas a semicolon-separated string, the reverse of the
        // PostgreSQL test, so both forms are read. For "sales" the configured schemas are dbo and
        // one containing an apostrophe; hr.staff belongs to another database.
        var provider = new MsSqlProvider(Options<MsSqlProviderConnectionOptions>(new { Server = "db1" }),
            Settings(new { Databases = new[] { "sales", "hr" }, Schemas = "sales.dbo;sales.O'Brien;hr.staff" }));

        var scoped = provider.ScopeQuery("SELECT [name] FROM sys.schemas WHERE [name] NOT IN ('db_owner', 'sys')", "sales");

        // The existing condition is wrapped in parentheses and ANDed with a [name] IN list. The
        // list uses N'' Unicode literals, and the apostrophe is doubled.
        Assert.Equal("SELECT [name] FROM sys.schemas WHERE ([name] NOT IN ('db_owner', 'sys') AND [name] IN (N'dbo', N'O''Brien'))", scoped);
        // Without the bracketed [name] condition the query gets no scope, and ScopeQuery throws.
        Assert.Throws<SchemaScopeNotAppliedException>(() => provider.ScopeQuery("SELECT name FROM sys.schemas", "sales"));
    }

    [Fact]
    public void SqlServerDatabaseOptionsOpenOnlyOnlineDatabasesAndMarkTheRest()
    {
        // Each tuple is a name, a state and an access flag.
        var options = SqlServerOptionSources.ToOptions([("b", "ONLINE", 1), ("a", "OFFLINE", 1), ("c", "ONLINE", 0), ("D", "ONLINE", null)]);

        // The expected order places "D" after "c", which an ordinal sort would not, so sorting
        // ignores case.
        Assert.Equal(["a", "b", "c", "D"], options.Select(x => x.Value));
        // A database can be opened only when it is ONLINE and its flag is not 0. A null flag, as
        // for "D", counts as openable.
        Assert.Equal([false, true, false, true], options.Select(x => x.HasChildren));
        // Databases that cannot be opened carry attributes: the offline one records its state, and
        // the one flagged 0 records NoAccessReason. An openable database has no attributes.
        Assert.Equal("OFFLINE", options[0].Attributes![SqlOptionSources.StateAttribute]);
        Assert.Equal(SqlOptionSources.NoAccessReason, options[2].Attributes![SqlOptionSources.BrowseReasonAttribute]);
        Assert.Null(options[3].Attributes);
    }

    [Fact]
    public async Task SqlServerOnAzureSwitchesDatabaseThroughTheConnectionString()
    {
        var provider = new MsSqlProvider(
            Options<MsSqlProviderConnectionOptions>(new { Server = "db1", Port = "1433", User = "u", Password = "p;w", InitialCatalog = "master", Encrypt = true }),
            Settings())
        {
            // OpenOverride replaces the real connect, so no server is needed, and IsAzureSql
            // selects the Azure path.
            OpenOverride = _ => Task.CompletedTask,
            IsAzureSql = true,
        };

        // On Azure, ChangeDatabase rebuilds the connection string with a new InitialCatalog.
        await provider.ChangeDatabase("my\"db");
        var builder = new SqlConnectionStringBuilder(provider.BuildConnectionString());

        // Server and port join as "db1,1433". The password containing ';' and the database name
        // containing '"' both survive the builder's parsing.
        Assert.Equal(("db1,1433", "u", "p;w", "my\"db"), (builder.DataSource, builder.UserID, builder.Password, builder.InitialCatalog));
    }

    [Fact]
    public void OracleBuildsADescriptorWhereSidWinsAndNeedsAnIdentifier()
    {
        // SID and ServiceName are both given, and TrustedConnection is on.
        var properties = Options<OracleProviderConnectionOptions>(new { Server = "db1", Port = "1521", SID = "ORCL", ServiceName = "sales", TrustedConnection = true, User = "u" })
            .GetConnectionStringProperties();

        // The properties are joined as "key = value" pairs so the driver's own builder parses
        // them.
        var builder = new OracleConnectionStringBuilder(string.Join(";", properties.Select(x => $"{x.Key} = {x.Value}")));
        // SID wins: the descriptor's CONNECT_DATA holds only the SID, and ServiceName is dropped.
        Assert.Equal("(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SID=ORCL)))", builder.DataSource);
        // A trusted connection sets the user to "/" in place of the given user.
        Assert.Equal("/", builder.UserID);
        // With neither SID nor ServiceName there is no identifier, and building the properties
        // throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Options<OracleProviderConnectionOptions>(new { Server = "db1" }).GetConnectionStringProperties());
    }

    [Fact]
    public void TeradataConnectionStringIsAcceptedByTheDriverWithUtf8Sessions()
    {
        var properties = Options<TeradataSqlProviderConnectionOptions>(new { Server = "td1", Port = "1025", User = "u", Password = "p", Database = "sales", ConnectionTimeout = 20 })
            .GetConnectionStringProperties();

        var builder = new TdConnectionStringBuilder(string.Join(";", properties.Select(x => $"{x.Key} = {x.Value}")));

        // The port is parsed to an int, and the session character set is UTF8 although no option
        // asked for it.
        Assert.Equal(("td1", 1025, "sales", "UTF8"), (builder.DataSource, builder.PortNumber, builder.Database, builder.SessionCharacterSet));
    }

    [Fact]
    public async Task SnowflakeBuildsItsConnectionStringFromOptionsAndChecksOptionSourcesBeforeConnecting()
    {
        // In OptionalSettings, Warehouse overrides the typed WH1 and authenticator is added as an
        // extra key.
        var options = Options<SnowflakeProviderConnectionOptions>(new
        {
            Account = "acme", User = "u", Password = "p;w", Database = "SALES", Warehouse = "WH1",
            OptionalSettings = new Dictionary<string, object> { ["Warehouse"] = "WH2", ["authenticator"] = "snowflake" },
        });
        var provider = new SnowflakeSqlProvider(options, Settings());

        // The built string is read back through the driver's builder under the driver's own key
        // names, such as "db".
        var builder = new SnowflakeDbConnectionStringBuilder { ConnectionString = options.BuildConnectionString() };
        Assert.Equal(["acme", "p;w", "SALES", "WH2", "snowflake"],
            new[] { "account", "password", "db", "warehouse", "authenticator" }.Select(x => (string)builder[x]));
        // "sql.databases" is not a Snowflake option source and raises NotFoundException. The
        // schemas source without a "database" parameter raises BadRequestException.
        await Assert.ThrowsAsync<NotFoundException>(() => provider.GetOptions("sql.databases", new Dictionary<string, string>(), CancellationToken.None));
        await Assert.ThrowsAsync<BadRequestException>(() => provider.GetOptions(SnowflakeOptionSources.Schemas, new Dictionary<string, string>(), CancellationToken.None));
        // INFORMATION_SCHEMA is dropped, and the rest are prefixed with the database. Sorting is
        // ordinal: "PUBLIC" comes before "raw" because upper-case letters sort first.
        Assert.Equal(["SALES.PUBLIC", "SALES.raw"], SnowflakeOptionSources.ToSchemaOptions("SALES", ["raw", "INFORMATION_SCHEMA", "PUBLIC"]).Select(x => x.Value));
    }

    /// <summary>
    /// A minimal run context for a Full run. The file tests need it only to build a QueryRequest.
    /// </summary>
    private sealed class Input : IIngestionOperationInput
    {
        public string IngestionRunKey => "run1";
        public string ProviderKey => "core_test";
        public IngestionFormatType Format => IngestionFormatType.Full;
        public IReadOnlyDictionary<string, object> ConnectionOptions { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> DefaultConnectionOptions { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> DefaultSettings { get; } = new Dictionary<string, object>();
        public IReadOnlyCollection<IngestionQueryVm> Queries { get; } = [];
        public string Identifier => "test";
        public string GetFolderPath() => "ds";
    }
}
