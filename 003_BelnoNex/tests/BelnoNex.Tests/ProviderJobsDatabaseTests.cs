/*
 * Runs each provider key in-process the way the ingest command runs it, and checks the rows the
 * run writes. A test first sets up a source: a file in a temp folder, a table on the PostgreSQL or
 * MariaDB server named by an environment variable, a Neo4j database, or an HTTP handler that
 * answers in place of Elasticsearch, ClickHouse or the Google APIs. Ingest then writes a config,
 * builds the program's host, takes the key's operation from OperationFactory and collects the
 * query results from the progress channel. Rows decompresses the files those results point at.
 * Tables and schemas a test creates are dropped in Dispose, before the temp folder is deleted.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using BelnoNex.Commands;
using BelnoNex.Services;
using Elastic.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using Neo4j.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace BelnoNex.Tests;

/// <summary>
/// The file and database provider keys run as <c>ingest -c config.json</c> runs them: the program's host, the
/// operation OperationFactory gives for the key, its Run with the input built from the config, and the query
/// results read from the progress channel.
/// </summary>
public sealed class ProviderJobsDatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder. The config,
    /// the work folder and the source files all live under it, and Dispose deletes it with
    /// everything inside.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("provider-jobs").FullName;
    /// <summary>
    /// The first eight hex digits of a GUID in "N" format, which has no hyphens. They give each
    /// test instance its own schema, table and Neo4j database names on the shared servers.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Filled by the setup code that creates server objects. Dispose runs the entries in the order
    /// they were added.
    /// </summary>
    private readonly List<Func<Task>> _cleanups = [];
    /// <summary>
    /// Written into DataSource.Uuid of every config this instance writes, so both runs of a diff
    /// test carry the same uuid.
    /// </summary>
    private readonly Guid _uuid = Guid.NewGuid();
    /// <summary>
    /// Appended as the last digit of the run id and incremented after use, so the first Ingest of a
    /// test ends in 0 and the second in 1.
    /// </summary>
    private int _runs;
    // The config's DataSource.Format and General.ExtractOnly.
    private string _format = "Full";
    /// <summary>
    /// Only the CSV diff test sets this to false, and it does so before its first run. The
    /// PostgreSQL diff test changes _format instead and leaves this true.
    /// </summary>
    private bool _extractOnly = true;

    /// <summary>
    /// Dispose is synchronous, so each async cleanup is blocked on in turn. A cleanup that throws
    /// stops Dispose at that point, before any later cleanup and the folder deletion.
    /// </summary>
    public void Dispose()
    {
        foreach (var cleanup in _cleanups)
            cleanup().GetAwaiter().GetResult();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The overload for tests that replace no service: it passes an empty configure action, so the
    /// host keeps only the program's registrations.
    /// </summary>
    private Task<List<QueryResult>> Ingest(string providerKey, object connection, object? settings,
        params (string Key, string Query)[] messageTypes) => Ingest(providerKey, connection, settings, _ => { }, messageTypes);

    /// <summary>
    /// Turns the arguments into a config file, builds the host from it and returns every
    /// QueryResult the run reports, in the order the channel delivers them. The services action
    /// lets a test register replacements, such as an HTTP handler, before the host is built.
    /// </summary>
    private async Task<List<QueryResult>> Ingest(string providerKey, object connection, object? settings,
        Action<IServiceCollection> services, params (string Key, string Query)[] messageTypes)
    {
        // Every call writes the same path, so the second run of a diff test reads the new config
        // rather than the old one.
        var configPath = Path.Combine(_folder, "config.json");
        // A message type named master_* carries the scanMasterOnly option.
        await File.WriteAllTextAsync(configPath, JsonConvert.SerializeObject(new
        {
            General = new { WorkingFolder = Path.Combine(_folder, "work"), ExtractOnly = _extractOnly },
            DataSource = new { ProviderKey = providerKey, Uuid = _uuid, Format = _format, Connection = connection, Settings = settings },
            MessageTypes = messageTypes.Select(x => new { x.Key, x.Query, Options = x.Key.StartsWith("master") ? new Dictionary<string, object> { ["scanMasterOnly"] = true } : null }),
        }));

        // The test's services action is registered after the builder the program returns, so its
        // registrations come after the program's. In Microsoft.Extensions.DependencyInjection,
        // resolving a single service returns the last registration.
        using var host = IngestCommand.CreateHostBuilder(new IngestOptions { DataSourceConfigurationPath = configPath },
            Program.LogFormat, _folder).ConfigureServices(services).Build();
        // Everything is resolved from one async scope, which is disposed when the method returns,
        // after the run and Confirm have finished.
        await using var scope = host.Services.CreateAsyncScope();
        // The configuration is read back through the host from the file just written. The provider
        // key and format below come from it, not from the method's arguments.
        var configuration = scope.ServiceProvider.GetRequiredService<ExternalLoadConfiguration>();
        // The operation is chosen only by the key string, such as core_csv or core_postgresql.
        var operation = scope.ServiceProvider.GetRequiredService<OperationFactory>().GetOperation(configuration.DataSource.ProviderKey);
        // The writer exposes the channel drained below and the Confirm step called after the run.
        var progress = new OperationProgressWriter(scope.ServiceProvider.GetRequiredService<RuntimeIngestionLogger>());

        // Run is started without awaiting so its results can be read while it works. The format
        // name from the config, "Full" or "Diff", is turned into an IngestionFormatType. The run
        // id ends in the instance's counter, so two runs in one test get different ids.
        var run = operation.Run(new ExternalLoadInput(configuration, IngestionFormatType.FromName(configuration.DataSource.Format), $"2026010100000{_runs++}"), progress);
        var results = new List<QueryResult>();
        // ReadAllAsync ends only when the channel's writer completes. Results are kept in the
        // order they arrive, which the scanMasterOnly test checks.
        await foreach (var result in progress.Channel.Reader.ReadAllAsync())
            results.Add(result);
        // Awaited after the channel is drained. A failure from the run reaches the caller of
        // Ingest, which is what the connection-failure theory catches.
        await run;
        // Reached only when the run and the read both succeeded. A failed run is not confirmed.
        await progress.Confirm();
        return results;
    }

    // The rows of a result's files (gzip-compressed JSON arrays, as they go into the run archive), the deleted ones
    // only when asked for.
    private static string Rows(QueryResult result, IngestionDataType? only = null) =>
        new JArray(result.Paths.Where(x => only is null ? x.DataType != IngestionDataType.Deleted : x.DataType == only).SelectMany(x =>
        {
            // Each file is a gzip-compressed JSON array. SelectMany joins the arrays of all
            // selected files into one array in path order. With only left null, Added and Full
            // files are included and Deleted files are left out. Passing Deleted selects only
            // those.
            using var reader = new StreamReader(new GZipStream(File.OpenRead(x.Path), CompressionMode.Decompress));
            return JArray.Parse(reader.ReadToEnd());
        })).ToString(Formatting.None);

    /// <summary>
    /// Both keys read the file of the message type from FolderPath. JSON keeps its value types, and
    /// the second object has no name, so its row is [2,null]. XML values come back as strings, for
    /// example ["1","Anna"].
    /// </summary>
    [Theory]
    [InlineData("core_json", "orders.json", """[{"id":1,"name":"Anna"},{"id":2}]""", "{id}, {name}", """[[1,"Anna"],[2,null]]""")]
    [InlineData("core_xml", "orders.xml", "<root><orders><item><id>1</id><name>Anna</name></item></orders></root>", "{id}, {name}", """[["1","Anna"]]""")]
    public async Task FileKeysReadTheFileOfEachMessageTypeIntoAddedRows(string key, string file, string content, string query, string rows)
    {
        // The folder is named in the connection as FolderPath. The file's name matches the message
        // type key "orders".
        var source = Directory.CreateDirectory(Path.Combine(_folder, "source")).FullName;
        await File.WriteAllTextAsync(Path.Combine(source, file), content);

        var results = await Ingest(key, new { FolderPath = source }, new { HasHeader = true }, ("orders", query));

        // Exactly one message type is configured, so exactly one result is expected.
        var result = Assert.Single(results);
        Assert.Equal("orders", result.MessageType);
        // Only the first path's data type is checked. Rows below reads every non-deleted path.
        Assert.Equal(IngestionDataType.Added, result.Paths.First().DataType);
        Assert.Equal(rows, Rows(result));
    }

    [Fact]
    public async Task FileKeysReportTheRowsAddedAndDeletedSinceTheLastConfirmedRun()
    {
        // Both runs of this test go with ExtractOnly off, unlike the default.
        _extractOnly = false;
        var source = Directory.CreateDirectory(Path.Combine(_folder, "source")).FullName;
        // A semicolon-separated file with a header row. The second version drops row 1, keeps row
        // 2 and adds row 3. So the second run reports 3 as added and 1 as deleted, and row 2
        // appears in neither.
        await File.WriteAllTextAsync(Path.Combine(source, "orders.csv"), "Id;Name\n1;Anna\n2;Ben\n");
        var first = Assert.Single(await Ingest("core_csv", new { FolderPath = source }, new { HasHeader = true }, ("orders", "{Id}, {Name}")));
        await File.WriteAllTextAsync(Path.Combine(source, "orders.csv"), "Id;Name\n2;Ben\n3;Cyril\n");

        var second = Assert.Single(await Ingest("core_csv", new { FolderPath = source }, new { HasHeader = true }, ("orders", "{Id}, {Name}")));

        Assert.Equal("""[["1","Anna"],["2","Ben"]]""", Rows(first, IngestionDataType.Added));
        Assert.Equal("""[["3","Cyril"]]""", Rows(second, IngestionDataType.Added));
        Assert.Equal("""[["1","Anna"]]""", Rows(second, IngestionDataType.Deleted));
    }

    /// <summary>
    /// Creates a schema named after the instance suffix, holding one orders table with a single
    /// row, on the server from TEST_PG_CONNECTION. It registers a cleanup that drops the schema, so
    /// each caller's schema is gone after the test.
    /// </summary>
    private async Task<(NpgsqlConnectionStringBuilder Builder, string Schema)> CreatePgTable()
    {
        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION"));
        var schema = $"jobs_{_suffix}";
        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        await using (var command = new NpgsqlCommand(
                         $"CREATE SCHEMA {schema}; CREATE TABLE {schema}.orders (id int, name text); INSERT INTO {schema}.orders VALUES (1, 'Anna')",
                         connection))
            await command.ExecuteNonQueryAsync();

        _cleanups.Add(async () =>
        {
            await using var cleanup = new NpgsqlConnection(builder.ConnectionString);
            await cleanup.OpenAsync();
            // CASCADE removes the orders table together with the schema.
            await using var drop = new NpgsqlCommand($"DROP SCHEMA {schema} CASCADE", cleanup);
            await drop.ExecuteNonQueryAsync();
        });
        return (builder, schema);
    }

    [Theory]
    [InlineData("core_amazon_redshift", """[[1,"Anna"]]""")]
    public async Task PostgreSqlKeysRunTheQueriesInEachConfiguredDatabase(string key, string rows)
    {
        var (builder, schema) = await CreatePgTable();
        // The connection's fields are copied from the environment's connection string. SSL is
        // disabled through OptionalSettings, which is passed as a dictionary of driver settings.
        var connection = new
        {
            Server = builder.Host, Port = builder.Port.ToString(), User = builder.Username, builder.Password, builder.Database,
            OptionalSettings = new Dictionary<string, object> { ["SSL Mode"] = "Disable" },
        };

        // Databases lists only the connection's own database, which holds the schema, so one
        // result is expected.
        var results = await Ingest(key, connection, new { Databases = new[] { builder.Database } },
            ("orders", $"SELECT id, name FROM {schema}.orders"));

        var result = Assert.Single(results);
        // A Full-format run gives a single Full file with a row count of 1. The id keeps its
        // number type, as in [[1,"Anna"]].
        Assert.Equal(("orders", IngestionDataType.Full, 1), (result.MessageType, result.Paths.Single().DataType, result.QueryStatistics.RowCount));
        Assert.Equal(rows, Rows(result));
    }

    [Fact]
    public async Task PostgreSqlScanMasterOnlyQueriesRunOnceAndTheRestInEveryDatabase()
    {
        // No table is created. The queries read only the current database name and a constant, so
        // nothing needs cleanup.
        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION"));
        var connection = new { Server = builder.Host, Port = builder.Port.ToString(), User = builder.Username, builder.Password, builder.Database };

        // Two databases are configured. The master_users query carries scanMasterOnly and runs
        // once, while the databases query runs in each database, giving three results.
        var results = await Ingest("core_postgresql", connection, new { Databases = new[] { builder.Database, "postgres" } },
            ("databases", "SELECT current_database()"), ("master_users", "SELECT 'once'"));

        // The master-only result comes first. The per-database results follow in the order the
        // databases are configured.
        Assert.Equal(["master_users", "databases", "databases"], results.Select(x => x.MessageType));
        Assert.Equal(["[[\"once\"]]", $"[[\"{builder.Database}\"]]", "[[\"postgres\"]]"], results.Select(x => Rows(x)));
        // Three distinct paths, so the per-database files of one message type do not share a path.
        Assert.Equal(3, results.SelectMany(x => x.Paths).Select(x => x.Path).Distinct().Count());
    }

    [Fact]
    public async Task PostgreSqlDiffRunsReportTheRowsAddedAndDeletedSinceTheLastConfirmedRun()
    {
        var (builder, schema) = await CreatePgTable();
        var connection = new { Server = builder.Host, Port = builder.Port.ToString(), User = builder.Username, builder.Password, builder.Database };
        var settings = new { Databases = new[] { builder.Database } };
        (string, string) query = ("orders", $"SELECT id, name FROM {schema}.orders");
        // Set before the first run, so both runs use the Diff format. ExtractOnly stays true here.
        _format = "Diff";

        var first = Assert.Single(await Ingest("core_postgresql", connection, settings, query));
        await using (var change = new NpgsqlConnection(builder.ConnectionString))
        {
            await change.OpenAsync();
            // Between the two runs, row 1 is replaced by row 2 on a separate connection. So the
            // second run adds 2 and deletes 1.
            await using var command = new NpgsqlCommand($"DELETE FROM {schema}.orders; INSERT INTO {schema}.orders VALUES (2, 'Ben')", change);
            await command.ExecuteNonQueryAsync();
        }
        var second = Assert.Single(await Ingest("core_postgresql", connection, settings, query));

        // In Diff results the values compare as strings, ["1","Anna"], while a Full run of the
        // same table gives [1,"Anna"].
        Assert.Equal("""[["1","Anna"]]""", Rows(first, IngestionDataType.Added));
        Assert.Equal("""[["2","Ben"]]""", Rows(second, IngestionDataType.Added));
        Assert.Equal("""[["1","Anna"]]""", Rows(second, IngestionDataType.Deleted));
    }

    [Theory]
    [InlineData("core_mysql")]
    [InlineData("core_mariadb")]
    public async Task MySqlFamilyRunsTheQueriesInEachConfiguredDatabase(string key)
    {
        // Both the MySQL and MariaDB keys run against the server in TEST_MARIADB_CONNECTION. Each
        // theory case gets a new instance and so its own table name.
        var builder = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_MARIADB_CONNECTION"));
        var table = $"jobs_{_suffix}";
        await using (var connection = new MySqlConnection(builder.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = new MySqlCommand($"CREATE TABLE {table} (id INT, name VARCHAR(10)); INSERT INTO {table} VALUES (1, 'Anna')", connection);
            await command.ExecuteNonQueryAsync();
        }
        // Drops only the table. It was created in the connection's database, which is also the
        // only one configured.
        _cleanups.Add(async () =>
        {
            await using var cleanup = new MySqlConnection(builder.ConnectionString);
            await cleanup.OpenAsync();
            await using var drop = new MySqlCommand($"DROP TABLE {table}", cleanup);
            await drop.ExecuteNonQueryAsync();
        });

        // Field names differ from the connection-string builder's, for example UserID becomes User
        // and the port is passed as a string.
        var results = await Ingest(key, new { builder.Server, Port = builder.Port.ToString(), User = builder.UserID, builder.Password, builder.Database },
            new { Databases = new[] { builder.Database } }, ("orders", $"SELECT id, name FROM {table}"));

        Assert.Equal("""[[1,"Anna"]]""", Rows(Assert.Single(results)));
    }

    [Fact]
    public async Task VerticaRunsTheQueriesOnceOverItsClient()
    {
        // This key runs against the PostgreSQL table created above.
        var (builder, schema) = await CreatePgTable();

        // Databases holds a name that matches no database on the server, yet one result with the
        // table's row comes back.
        var results = await Ingest("core_vertica",
            new { builder.Host, Port = builder.Port.ToString(), User = builder.Username, builder.Password, builder.Database },
            new { Databases = new[] { "ignored" } }, ("orders", $"SELECT id, name FROM {schema}.orders"));

        Assert.Equal("""[[1,"Anna"]]""", Rows(Assert.Single(results)));
    }

    [Fact]
    public async Task SapHanaFillsTheConfiguredSchemasIntoTheQuery()
    {
        // The query reads pg_namespace on the PostgreSQL server in place of a SAP HANA server.
        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION"));

        // The second schema name contains a single quote, so the list filled in for
        // __##SCHEMAS##__ must still form a valid IN list. Only public exists on the server, so
        // one row comes back.
        var results = await Ingest("core_sap_hana",
            new { Server = builder.Host, Port = builder.Port.ToString(), UserName = builder.Username, builder.Password },
            new { Schemas = new[] { "public", "O'Brien" } },
            ("schemas", "SELECT nspname FROM pg_namespace WHERE nspname IN (__##SCHEMAS##__) ORDER BY 1"));

        Assert.Equal("""[["public"]]""", Rows(Assert.Single(results)));
    }

    [Fact]
    public async Task Neo4jRunsTheQueriesInEachConfiguredDatabase()
    {
        const string url = "bolt://203.0.113.10:7687";
        // A database named per instance. The driver's session opens it to create one Person node
        // and one City node.
        var database = $"sales{_suffix}";
        await using (var driver = GraphDatabase.Driver(url, AuthTokens.Basic("neo4j", "secret")))
        await using (var session = driver.AsyncSession(x => x.WithDatabase(database)))
            await session.RunAsync("CREATE (p:Person {name: 'Anna', age: 30}), (c:City {name: 'Brno'})");

        // The query matches only Person nodes, so the City node is not in the result.
        var results = await Ingest("core_neo4j", new { Url = url, User = "neo4j", Password = "secret" },
            new { Databases = new[] { database } }, ("people", "MATCH (p:Person) RETURN p.name, p.age"));

        Assert.Equal("""[["Anna",30]]""", Rows(Assert.Single(results)));
        // Column names are the RETURN expressions exactly as written, including the p. prefix.
        Assert.Equal(["p.name", "p.age"], results[0].QueryStatistics.Columns!.Select(c => c.ColumnName));
    }

    /// <summary>
    /// An HttpMessageHandler that answers every request through the given function and never opens
    /// a socket. The HTTP-based tests plug it into each client.
    /// </summary>
    private sealed class ServedHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }

    [Fact]
    public async Task ElasticsearchRunsTheQueriesOnEachConfiguredIndexOverSql()
    {
        var sent = new List<string>();
        // Request bodies arrive gzip-compressed, so each one is decompressed before its query
        // field is recorded with the method and path.
        var handler = new ServedHandler(async request =>
        {
            using (var body = new StreamReader(new GZipStream(await request.Content!.ReadAsStreamAsync(), CompressionMode.Decompress)))
                sent.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {JObject.Parse(await body.ReadToEndAsync())["query"]}");
            // A SQL response with columns and rows. The X-Elastic-Product header is added for the
            // client, which reads it from responses.
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"columns":[{"name":"name","type":"text"},{"name":"id","type":"long"}],"rows":[["Anna",1]]}""",
                    System.Text.Encoding.UTF8, "application/json"),
            };
            response.Headers.Add("X-Elastic-Product", "Elasticsearch");
            return response;
        });

        // The Elastic transport's request invoker is replaced with one whose message handler is
        // the served handler. This replacement is the only service this test registers.
        var results = await Ingest("core_elasticsearch", new { Url = "https://203.0.113.10:9200", ApiKey = "k" },
            new { Databases = new[] { "orders" } },
            services => services.AddSingleton<IRequestInvoker>(new HttpRequestInvoker((_, _) => handler)),
            ("orders", "SELECT name, id WHERE id > 0"));

        Assert.Equal("""[["Anna",1]]""", Rows(Assert.Single(results)));
        // The configured query has no FROM. The request carries FROM "orders", the configured
        // index quoted, inserted before WHERE.
        Assert.Equal("""POST /_sql SELECT name, id FROM "orders" WHERE id > 0""", Assert.Single(sent));
    }

    [Fact]
    public async Task ClickHouseRunsTheQueriesInEachConfiguredDatabase()
    {
        // As ClickHouse does, the served server keeps a USE only within its session (the session_id parameter) and
        // unquotes the backticked name.
        var orders = new Dictionary<string, (string Name, int Id)> { ["sa`les"] = ("Anna", 1), ["archive"] = ("Ben", 2) };
        // Maps a session_id to the database chosen by its last USE. A session with no USE reads
        // "default", which has no orders table.
        var sessions = new Dictionary<string, string>();
        var handler = new ServedHandler(async request =>
        {
            using var body = new StreamReader(new GZipStream(await request.Content!.ReadAsStreamAsync(), CompressionMode.Decompress));
            var statement = await body.ReadToEndAsync();
            // A request without a session_id is a session of its own.
            var session = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query)["session_id"] ?? Guid.NewGuid().ToString();
            if (statement.StartsWith("USE"))
                sessions[session] = System.Text.RegularExpressions.Regex.Match(statement, "^USE `((?:[^`]|``)*)`$").Groups[1].Value.Replace("``", "`");
            var database = sessions.GetValueOrDefault(session, "default");
            // A SELECT in a database without orders answers 404 with an error text, so a USE that
            // did not reach the session fails the run.
            if (statement.StartsWith("SELECT") && !orders.ContainsKey(database))
                return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent($"Table {database}.orders does not exist") };
            // Rows go back as RowBinaryWithNamesAndTypes: column count, names, types, then the values.
            var rows = new MemoryStream();
            await using (var writer = new BinaryWriter(rows, System.Text.Encoding.UTF8, true))
                if (statement.StartsWith("SELECT"))
                {
                    // BinaryWriter writes each string with a 7-bit length prefix and the int as
                    // four little-endian bytes. That gives a column count, two names, two type
                    // names, then one String and one Int32 value.
                    writer.Write7BitEncodedInt(2);
                    writer.Write("name"); writer.Write("id"); writer.Write("String"); writer.Write("Int32");
                    writer.Write(orders[database].Name); writer.Write(orders[database].Id);
                }
            // A USE request gets an empty 200 body, because the writer wrote nothing for it.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(rows.ToArray()) };
        });

        // The handler is registered as the HttpMessageHandler service for this test.
        var results = await Ingest("core_clickhouse", new { Host = "http://203.0.113.10", Port = "8123", Username = "u", Password = "p" },
            new { Databases = new[] { "sa`les", "archive" } }, services => services.AddSingleton<HttpMessageHandler>(handler),
            ("orders", "SELECT name, id FROM orders"));

        // One result per database, in configured order: sa`les first, then archive.
        Assert.Equal(["""[["Anna",1]]""", """[["Ben",2]]"""], results.Select(r => Rows(r)));
    }

    // The BigQuery and Data Lineage REST APIs and the token endpoint of the key are answered through the HTTP client
    // factory of the services, which the provider hands to its clients and credentials. With ScanLineage on, the
    // served links (two pages) and the field links of their processes' runs come back as edges between the scanned
    // objects; the events of one run answer 403, which the ingestion log reports.
    [Fact]
    public async Task BigQueryRunsTheQueryInEachDatasetOfTheProjectAndReadsItsLineage()
    {
        // A fresh RSA key, so the service account credential has a private key to sign its token
        // request with. The served token endpoint does not check the signature.
        using var key = RSA.Create(2048);
        var serviceAccountKey = new
        {
            type = "service_account", project_id = "job-p", private_key_id = "k1", client_email = "ingest@job-p.iam.gserviceaccount.com",
            private_key = key.ExportPkcs8PrivateKeyPem(), token_uri = "https://203.0.113.10/token",
        };
        // Joins project, dataset, name and type with the separators used in the served object_key
        // rows. The expected edges are built with it too.
        static string Key(string name, string type) => $"job-p|\\|sales|\\|{name}|#|{type}";
        // A lineage entity for a table in the sales dataset, with optional field names.
        static object Entity(string table, params string[] field) => new { fullyQualifiedName = "bigquery:job-p.sales." + table, field };
        const string parent = "projects/job-p/locations/europe-west3";
        var requests = new List<string>();
        // Each request is recorded with its auth header and body. The list is locked because
        // requests can arrive from more than one task.
        var handler = new ServedHandler(async request =>
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            var path = $"{request.Method} {request.RequestUri!.Host}{request.RequestUri.AbsolutePath}";
            lock (requests) requests.Add($"{path} {request.Headers.Authorization} {body}");
            // Only run r1 of process p2 fails, which the log counts as one failed column-lineage
            // call.
            if (path.EndsWith("processes/p2/runs/r1/lineageEvents"))
                return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(
                    """{"error": {"code": 403, "message": "Permission 'datalineage.events.list' denied", "status": "PERMISSION_DENIED"}}""") };
            // The token endpoint gives token-1. A SCHEMATA query finds the one dataset, sales, and
            // any other query gets five object keys. searchLinks answers in two pages: the first
            // gives l1 and nextPageToken "2", and the second gives l2 and an empty token, which
            // ends paging. Link processes are answered only when one request names both links.
            // Each process has run r1, whose events link orders.id to totals.id.
            object answer = path switch
            {
                "POST 203.0.113.10/token" => new { access_token = "token-1", expires_in = 3600, token_type = "Bearer" },
                "POST bigquery.googleapis.com/bigquery/v2/projects/job-p/queries" when body.Contains("SCHEMATA") =>
                    new { jobComplete = true, schema = new { fields = new[] { new { name = "schema_name", type = "STRING" } } }, rows = new[] { new { f = new[] { new { v = "sales" } } } } },
                "POST bigquery.googleapis.com/bigquery/v2/projects/job-p/queries" => new
                {
                    jobComplete = true, schema = new { fields = new[] { new { name = "object_key", type = "STRING" } } },
                    rows = new[] { Key("orders", "t"), Key("totals", "v"), Key("report", "v"), Key("orders|\\|id", "tc"), Key("totals|\\|id", "vc") }
                        .Select(x => new { f = new[] { new { v = x } } }),
                },
                $"POST datalineage.googleapis.com/v1/{parent}:searchLinks" => body.Contains("pageToken")
                    ? new { links = new[] { new { name = $"{parent}/links/l2", source = Entity("totals"), target = Entity("report") } }, nextPageToken = "" }
                    : new { links = new[] { new { name = $"{parent}/links/l1", source = Entity("orders"), target = Entity("totals") } }, nextPageToken = "2" },
                $"POST datalineage.googleapis.com/v1/{parent}:batchSearchLinkProcesses" when body.Contains("links/l1") && body.Contains("links/l2") =>
                    new { processLinks = new[] { new { process = $"{parent}/processes/p1" }, new { process = $"{parent}/processes/p2" } } },
                _ when path.EndsWith("/runs") => new { runs = new[] { new { name = request.RequestUri.AbsolutePath["/v1/".Length..] + "/r1" } } },
                _ when path.EndsWith("/lineageEvents") =>
                    new { lineageEvents = new[] { new { links = new[] { new { source = Entity("orders", "id"), target = Entity("totals", "id") } } } } },
                _ => new { },
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(answer), System.Text.Encoding.UTF8, "application/json") };
        });
        // The runtime log goes to this file while the run lasts. The assertion reads it after the
        // using block ends.
        var log = Path.Combine(_folder, "ingestion.log");

        List<QueryResult> results;
        using (Torlatro.Ingestion.Worker.Common.Logging.IngestionRuntimeLogger.FileLog(log))
            results = await Ingest("core_google_bigquery", new { ProjectId = "job-p", ServiceAccountKey = serviceAccountKey },
                new { Region = "europe-west3", Projects = new[] { "job-p" }, ScanLineage = true },
                services => services.AddSingleton<Google.Apis.Http.IHttpClientFactory>(
                    new Google.Apis.Http.HttpClientFromMessageHandlerFactory(_ => new(handler, false, false))),
                ("tables", "SELECT object_key FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLES"), ("dependency", ""));

        Assert.Contains(requests, r => r.Contains("SELECT object_key FROM `job-p.sales`.INFORMATION_SCHEMA.TABLES"));
        // Every lineage request carries the token from the served token endpoint.
        Assert.All(requests.Where(r => r.Contains("datalineage")), r => Assert.Contains("Bearer token-1", r));
        // Three edges: two table links from the link pages, and one field link from p1's run. p2's
        // events answered 403, so they add no edge.
        Assert.Equal(JsonConvert.SerializeObject(new[]
            {
                new[] { Key("orders", "t"), Key("totals", "v") }, [Key("totals", "v"), Key("report", "v")], [Key("orders|\\|id", "tc"), Key("totals|\\|id", "vc")],
            }), Rows(Assert.Single(results, x => x.MessageType == "dependency")));
        Assert.Contains("1 column-lineage call(s) failed (last status PermissionDenied)", File.ReadAllText(log));
    }

    // No server of these runs here: the run goes through the program's path and fails at the client's connection
    // attempt to a closed loopback port.
    [Theory]
    [InlineData("core_sql_server", """{"Server":"127.0.0.1","Port":"1","User":"u","Password":"p","ConnectionTimeoutSec":2}""", "Cannot open connection to MsSql")]
    [InlineData("core_ssrs", """{"Server":"127.0.0.1","Port":"1","User":"u","Password":"p","ConnectionTimeoutSec":2}""", "Cannot open connection to MsSql")]
    [InlineData("core_azure_sql", """{"Server":"127.0.0.1","Port":"1","User":"u","Password":"p","ConnectionTimeoutSec":2}""", "Cannot open connection to MsSql")]
    [InlineData("core_oracle", """{"Server":"127.0.0.1","Port":"1","SID":"ORCL","User":"u","Password":"p","ConnectionTimeoutSec":2}""", "Cannot open connection to Oracle")]
    [InlineData("core_teradata", """{"Server":"127.0.0.1","Port":"1","User":"u","Password":"p","ConnectionTimeout":2}""", "Cannot open connection to Teradata")]
    [InlineData("core_snowflake", """{"Account":"acme","User":"u","Password":"p","ConnectionTimeoutSec":2,"OptionalSettings":{"host":"127.0.0.1","port":1,"scheme":"http"}}""", "Cannot open connection to Snowflake")]
    [InlineData("core_mongodb", """{"ConnectionString":"mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=500&connectTimeoutMS=500"}""", "selecting a server")]
    public async Task KeysWithoutAServerHereFailAtTheConnectionAttempt(string key, string connection, string failure)
    {
        // ThrowsAnyAsync also accepts derived exceptions, since each client throws its own
        // exception type. Connection timeouts of two seconds, or 500 ms for the MongoDB string,
        // bound how long each case waits on loopback port 1.
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            Ingest(key, JObject.Parse(connection), new { Databases = new[] { "sales" } }, ("tables", "SELECT 1")));

        // Only a part of the message is matched. The MongoDB case fails while selecting a server,
        // not with a "Cannot open connection" text.
        Assert.Contains(failure, error.Message);
    }
}
