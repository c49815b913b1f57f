/*
 * Checks several database and search providers without their real servers. Vertica and SAP HANA
 * run against the PostgreSQL server named in TEST_PG_CONNECTION, with catalog objects shaped like
 * theirs created per test. Elasticsearch and Milvus talk to the in-process Handler, and MongoDB is
 * pointed at a loopback address. Schemas a test creates carry a per-instance suffix, and their
 * drop SQL goes into _cleanups, which Dispose runs. Fetch drives a provider's row and column
 * callbacks into plain lists that the assertions compare.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Elastic.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Npgsql;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Providers.Elasticsearch;
using Torlatro.Ingestion.Core.Provider.Providers.Milvus;
using Torlatro.Ingestion.Core.Provider.Providers.MongoDb;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class VerticaHanaNeo4jClickhouseElasticMongoMilvusTests : IDisposable
{
    /// <summary>
    /// Parsed once; every connection copies its host, port and credentials and changes only the
    /// database.
    /// </summary>
    private static readonly NpgsqlConnectionStringBuilder Pg = new(Environment.GetEnvironmentVariable("TEST_PG_CONNECTION"));
    /// <summary>
    /// Eight hex characters from a new GUID keep schema names apart between test instances and
    /// repeated runs.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];
    private readonly List<(string Database, string Sql)> _cleanups = [];

    public void Dispose()
    {
        // Runs the cleanups in the order they were added, blocking on each because Dispose is
        // synchronous.
        foreach (var (database, sql) in _cleanups)
            Execute(database, sql).GetAwaiter().GetResult();
    }

    private static async Task Execute(string database, string sql)
    {
        // Opens a fresh connection to the named database for each statement batch.
        var builder = new NpgsqlConnectionStringBuilder(Pg.ConnectionString) { Database = database };
        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Round-trips an anonymous object through JSON, so a test states only the settings it cares
    /// about.
    /// </summary>
    private static DatabaseProviderSettings Settings(object settings) =>
        JsonConvert.DeserializeObject<DatabaseProviderSettings>(JsonConvert.SerializeObject(settings))!;

    /// <summary>
    /// Rows are appended in callback order. Columns stay empty unless the provider reports
    /// metadata.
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

    private VerticaProvider Vertica(object settings) => new(new VerticaProviderConnectionOptions
    {
        Host = Pg.Host!, Port = Pg.Port.ToString(), User = Pg.Username, Password = Pg.Password, Database = Pg.Database
    }, Settings(settings));

    /// <summary>
    /// The view reports pg_* schemas and information_schema as system schemas, imitating Vertica's
    /// catalog.
    /// </summary>
    [Fact]
    public async Task VerticaOpensOnVisibleSchemasOnlyAndScopesMetadataQueries()
    {
        // v_catalog.schemata as Vertica has it, drawn from PostgreSQL's own catalog.
        await Execute(Pg.Database!, $"""
            CREATE SCHEMA IF NOT EXISTS v_catalog;
            CREATE OR REPLACE VIEW v_catalog.schemata AS SELECT nspname::text AS schema_name,
                (nspname LIKE 'pg\_%' OR nspname = 'information_schema') AS is_system_schema FROM pg_namespace;
            CREATE SCHEMA va_{_suffix}; CREATE TABLE va_{_suffix}.orders (id int);
            CREATE SCHEMA vb_{_suffix}; CREATE TABLE vb_{_suffix}.items (id int);
            """);
        // Only the suffixed schemas are dropped. The v_catalog view is recreated with OR REPLACE
        // on each run.
        _cleanups.Add((Pg.Database!, $"DROP SCHEMA va_{_suffix}, vb_{_suffix} CASCADE"));

        // Selects one schema in database.schema form, so only va_ should be visible.
        var provider = Vertica(new { Schemas = $"{Pg.Database}.va_{_suffix}" });
        await provider.Open();
        // Unscoped, this query would also return vb_'s items and other non-excluded schemas, so
        // the single row shows that the scope was applied.
        var query = provider.ScopeQuery("SELECT table_schema, table_name FROM information_schema.tables " +
                                        "WHERE table_schema NOT IN ('v_catalog', 'v_monitor') ORDER BY 1", Pg.Database!);
        var (rows, columns) = await Fetch(provider, query);
        await provider.Close();

        Assert.Equal([[$"va_{_suffix}", "orders"]], rows);
        Assert.Equal(["table_schema", "table_name"], columns.Select(c => c.ColumnName));
        // Naming a schema that does not exist makes Open throw, and the message lists the missing
        // name after ": " and ends with ".".
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Vertica(new { Schemas = $"va_{_suffix},gone_{_suffix}" }).Open());
        Assert.Contains($": gone_{_suffix}.", missing.Message);
    }

    [Fact]
    public async Task VerticaFillsProcedureBodiesFromExportObjectsAndLeavesUnmatchedOverloadsNull()
    {
        var provider = Vertica(new { });
        var exports = new List<string>();
        // Every EXPORT_OBJECTS statement is recorded and answered with fixed DDL whose bodies sit
        // in single quotes with doubled inner quotes.
        provider.ExportObjectsRunner = sql =>
        {
            exports.Add(sql);
            return Task.FromResult<string?>("""
                CREATE PROCEDURE app.load(x INT) LANGUAGE 'PL/vSQL' AS '
                BEGIN RAISE NOTICE ''loaded''; END;
                ';
                CREATE PROCEDURE app.pick(a Int) LANGUAGE 'PL/vSQL' AS '
                BEGIN PERFORM 1; END;
                ';
                """);
        };
        await provider.Open();
        // A VALUES list stands in for the procedure listing, with a definition column in export
        // form and two overloads of pick.
        var (rows, _) = await Fetch(provider, "SELECT * FROM (VALUES ('load', 'app.load(x int)'), ('pick', 'app.pick(a int)'), " +
                                              "('pick', 'app.pick(a varchar)')) AS p(name, definition_export_objects)");
        await provider.Close();

        // The first export asks for the exact signatures; the second covers the whole app schema.
        Assert.Equal(["SELECT EXPORT_OBJECTS('', 'app.load(x int), app.pick(a int), app.pick(a varchar)', false)",
            "SELECT EXPORT_OBJECTS('', 'app', false)"], exports);
        // The load body comes back with '' unescaped to ' and the surrounding newlines trimmed.
        // "Int" in the DDL matches "int" in the listing, while the varchar overload finds no body
        // and stays null.
        Assert.Equal([["load", "BEGIN RAISE NOTICE 'loaded'; END;"], ["pick", "BEGIN PERFORM 1; END;"], ["pick", null]], rows);
    }

    [Fact]
    public async Task SapHanaListsSchemasWithAccessAndReadsTheSelectedOnes()
    {
        // HANA's SYS.SCHEMAS in the user's default database, which the HANA connection lands in.
        var database = Pg.Username!;
        // Drops any existing sys schema first, then fills it with one schema without privileges
        // and one name containing an apostrophe.
        await Execute(database, """
            DROP SCHEMA IF EXISTS sys CASCADE; CREATE SCHEMA sys;
            CREATE TABLE sys.schemas (schema_name text, has_privileges text);
            INSERT INTO sys.schemas VALUES ('SALES', 'TRUE'), ('HR', 'FALSE'), ('O''NEIL', 'TRUE');
            """);
        _cleanups.Add((database, "DROP SCHEMA sys CASCADE"));
        var options = new SapHanaProviderConnectionOptions
        {
            Server = Pg.Host!, Port = Pg.Port.ToString(), UserName = Pg.Username, Password = Pg.Password
        };
        // O'NEIL checks that the selected names are quoted correctly when substituted into SQL.
        var settings = JsonConvert.DeserializeObject<SapHanaProviderSettings>("{\"Schemas\":[\"HR\",\"O'NEIL\"]}")!;
        var provider = new SapHanaProvider(options, settings);

        // Lists every schema, not just the selected ones, in name order.
        var listed = await provider.GetOptions("sql.schemas", new Dictionary<string, string>(), CancellationToken.None);
        await provider.Open();
        // The __##SCHEMAS##__ placeholder is replaced with the selected names as SQL literals. If
        // O'NEIL were not quoted correctly, the query would fail or miss it.
        var sql = provider.ProcessTransformation(new QueryRequest(new Input(), new IngestionQueryVm
        {
            MessageType = "schemas", Query = "SELECT SCHEMA_NAME FROM SYS.SCHEMAS WHERE SCHEMA_NAME IN (__##SCHEMAS##__) ORDER BY 1"
        }));
        var names = new List<object>();
        await using (var reader = await provider.GetReader(sql))
            while (await reader.ReadAsync())
                names.Add(reader.GetValue(0));
        provider.Close();

        Assert.Equal(["HR", "O'NEIL", "SALES"], listed.Select(o => o.Value));
        // Only HR, which has has_privileges FALSE, carries attributes.
        Assert.Equal([true, false, false], listed.Select(o => o.Attributes is not null));
        Assert.Equal(["HR", "O'NEIL"], names);
        // With no schemas selected, the placeholder cannot be filled and the call throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new SapHanaProvider(options, SapHanaProviderSettings.Default)
            .ProcessTransformation(new QueryRequest(new Input(), new IngestionQueryVm { Query = "__##SCHEMAS##__" })));
    }

    /// <summary>
    /// Every request goes to the given handler. BatchSize 2 becomes the SQL fetch_size.
    /// </summary>
    private ElasticsearchProvider Elasticsearch(HttpMessageHandler handler) =>
        new(new ElasticsearchConnectionOptions { Url = "http://203.0.113.10:9200", ApiKey = "key" }, Settings(new { BatchSize = 2 }),
            new HttpRequestInvoker((_, _) => handler));

    private static HttpResponseMessage ElasticAnswer(HttpStatusCode status, string json)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // The Elasticsearch transport checks this product header on responses, so every fake reply
        // carries it.
        response.Headers.Add("X-Elastic-Product", "Elasticsearch");
        return response;
    }

    [Fact]
    public async Task ElasticsearchFollowsTheSqlCursorOnTheChosenIndex()
    {
        var bodies = new List<string>();
        // The first request gets columns, two rows and cursor page2. A body that mentions a cursor
        // gets one more row and no cursor, which ends the paging.
        var handler = new Handler((request, content) =>
        {
            var body = Encoding.UTF8.GetString(content);
            bodies.Add(body);
            return ElasticAnswer(HttpStatusCode.OK, body.Contains("\"cursor\"")
                ? """{"rows":[["c",3]]}"""
                : """{"columns":[{"name":"host","type":"keyword"},{"name":"hits","type":"long"}],"rows":[["a",1],["b",2]],"cursor":"page2"}""");
        });
        using var provider = Elasticsearch(handler);

        await provider.Open();
        // The query has no FROM, so the chosen index is inserted as FROM "logs-2026" before WHERE.
        await provider.ChangeDatabase("logs-2026");
        var (rows, columns) = await Fetch(provider, "SELECT host, hits WHERE hits > 0");

        // The values come back as longs because the hits column is typed long.
        Assert.Equal([["a", 1L], ["b", 2L], ["c", 3L]], rows);
        Assert.Equal([typeof(string), typeof(long)], columns.Select(c => c.Type));
        // Exactly two requests, both to /_sql, so no close request is sent when the last page has
        // no cursor.
        Assert.Equal(["/_sql", "/_sql"], handler.Requests.Select(r => r.RequestUri!.AbsolutePath));
        var first = System.Text.Json.JsonDocument.Parse(bodies[0]).RootElement;
        Assert.Equal("SELECT host, hits FROM \"logs-2026\" WHERE hits > 0", first.GetProperty("query").GetString());
        Assert.Equal(2, first.GetProperty("fetch_size").GetInt32());
        Assert.Equal("page2", System.Text.Json.JsonDocument.Parse(bodies[1]).RootElement.GetProperty("cursor").GetString());
    }

    [Fact]
    public async Task ElasticsearchClearsTheCursorWhenAPageFails()
    {
        // The first page succeeds with cursor page2; following that cursor returns a 400 error.
        var handler = new Handler((request, content) =>
        {
            var body = Encoding.UTF8.GetString(content);
            return request.RequestUri!.AbsolutePath == "/_sql/close"
                ? ElasticAnswer(HttpStatusCode.OK, """{"succeeded":true}""")
                : body.Contains("\"cursor\"")
                    ? ElasticAnswer(HttpStatusCode.BadRequest, """{"error":{"type":"x","reason":"cursor expired"},"status":400}""")
                    : ElasticAnswer(HttpStatusCode.OK, """{"columns":[{"name":"n","type":"long"}],"rows":[[1]],"cursor":"page2"}""");
        });
        using var provider = Elasticsearch(handler);

        await provider.Open();
        // ThrowsAsync requires the exact type Exception, not a subclass.
        var error = await Assert.ThrowsAsync<Exception>(() => Fetch(provider, "SELECT n FROM idx"));

        Assert.Equal("Elasticsearch SQL cursor query failed: cursor expired", error.Message);
        // After the failed page, the open cursor is closed through /_sql/close.
        Assert.Equal(["/_sql", "/_sql", "/_sql/close"], handler.Requests.Select(r => r.RequestUri!.AbsolutePath));
    }

    [Fact]
    public async Task MongoDbBuildsItsUrlFromHostCredentialsAndOptionalSettings()
    {
        // No server: nothing listens on loopback, and the optional server-selection timeout, merged
        // into the built URL, makes the connection test fail fast with the endpoint in its message.
        var provider = new MongoDbProvider(NullLogger<MongoDbProvider>.Instance, new MongoDbConnectionOptions
        {
            Host = "127.0.0.1", Username = "reader", Password = "secret", AuthSource = "admin",
            UseTls = false, UseSrvSchema = false,
            OptionalSettings = new Dictionary<string, object> { ["serverSelectionTimeoutMS"] = 300, ["connectTimeoutMS"] = null! }
        }, MongoDbSettings.Default);

        var error = await Assert.ThrowsAsync<Exception>(() => provider.TestConnection(CancellationToken.None));

        // The driver's own default would wait 30000ms.
        var waited = System.Text.RegularExpressions.Regex.Match(error.Message, "^Cannot open connection to MongoDb cluster: A timeout occurred after ([0-9]+)ms");
        // The range allows for scheduling slack around the 300ms setting while staying far below
        // the default.
        Assert.InRange(int.Parse(waited.Groups[1].Value), 250, 20000);
        // Only a host is given, so port 27017 is added to it.
        Assert.Contains("127.0.0.1:27017", error.Message);
    }

    [Fact]
    public async Task MilvusReportsANonZeroReplyCode()
    {
        // The HTTP status is 200; only the code field in the body signals the error.
        var handler = new Handler((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""{"code":1800,"message":"user hasn't authenticated"}""")
        });
        var provider = new MilvusProvider(NullLoggerFactory.Instance, new MilvusConnectionOptions { Url = "http://203.0.113.10:19530" },
            MilvusSettings.Default) { HandlerOverride = handler };

        var error = await Assert.ThrowsAsync<MilvusApiException>(() => provider.TestConnection(CancellationToken.None));

        // The message starts with the databases/list endpoint that the connection test calls.
        Assert.Equal("databases/list: Milvus error 1800: user hasn't authenticated", error.Message);
    }

    // Answers in the test process; the request body is handed over unzipped.
    private sealed class Handler(Func<HttpRequestMessage, byte[], HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are kept in the order they were sent.
        /// </summary>
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // Holds the body bytes; it stays empty when the request has no content.
            var content = new MemoryStream();
            if (request.Content is not null)
            {
                var body = await request.Content.ReadAsStreamAsync(ct);
                // Gzip-encoded bodies are decompressed so the answer function always sees plain
                // JSON.
                if (request.Content.Headers.ContentEncoding.Contains("gzip"))
                    body = new GZipStream(body, CompressionMode.Decompress);
                await body.CopyToAsync(content, ct);
            }

            var response = answer(request, content.ToArray());
            // Links the response to its request, as a real handler pipeline would, for clients
            // that read RequestMessage.
            response.RequestMessage = request;
            return response;
        }
    }

    /// <summary>
    /// A minimal operation input that a QueryRequest can be built on, with fixed keys and empty
    /// dictionaries and query list.
    /// </summary>
    private sealed class Input : IIngestionOperationInput
    {
        public string IngestionRunKey => "run1";
        public string ProviderKey => "core_sap_hana";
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
