using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public class QlikOnPremTests
{
    /// <summary>
    /// Relation keys are built from this id, for example "{AppId}-Customers" for a table and
    /// "{AppId}-ch-1" for a chart.
    /// </summary>
    private const string AppId = "0f3c2a7e-1b2d-4c5e-8f90-123456789abc";
    private const string Host = "203.0.113.10";

    // The include sets the folder variable the STORE path is built from.
    private const string Script =
        "///$tab Main\r\n" +
        "$(Include=lib://Scripts/common.qvs);\r\n" +
        "LIB CONNECT TO 'Sales DB';\r\n" +
        "Customers:\r\n" +
        "SQL WITH c AS (SELECT 'FROM x' AS note) SELECT s.id, s.name FROM c, [sales].dbo.\"Customers\" s;\r\n" +
        "STORE Customers INTO [$(vFolder)Customers.qvd] (qvd);\r\n" +
        "///$tab Orders\r\n" +
        "Orders:\r\n" +
        "LOAD id, amount FROM [lib://Data/Orders.qvd] (qvd);\r\n";

    /// <summary>
    /// otherApps is raw JSON text spliced into the app array right after the first app, so it must
    /// start with a comma, as in ",{...}" in the producer test.
    /// </summary>
    private sealed class QrsHandler(string otherApps = "") : HttpMessageHandler
    {
        /// <summary>
        /// Paths are kept in request order, and the first test asserts that exact order: stream,
        /// then app, then dataconnection.
        /// </summary>
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            // Fails the request when the X-Qlik-Xrfkey header and the xrfkey query value differ,
            // so the client must send the same key in both places.
            Assert.Equal(request.Headers.GetValues("X-Qlik-Xrfkey").Single(),
                System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query)["xrfkey"]);
            var body = request.RequestUri.AbsolutePath switch
            {
                "/qrs/stream/full" => """[{"id":"s-1","name":"Sales","owner":{"id":"u-1","name":"Ann"}}]""",
                "/qrs/app/full" => $$"""[{"id":"{{AppId}}","name":"Sales app","stream":{"id":"s-1","name":"Sales"},"published":true}{{otherApps}}]""",
                "/qrs/dataconnection/full" => """
                    [{"id":"dc-1","name":"Sales DB","type":"OLEDB","connectionstring":"Provider=SQLOLEDB.1;Data Source=sqlhost;Initial Catalog=sales;"},
                     {"id":"dc-2","name":"Data","type":"folder","connectionstring":"C:\\QlikData\\"},
                     {"id":"dc-3","name":"Scripts","type":"folder","connectionstring":"C:\\QlikScripts\\"}]
                    """,
                _ => null
            };
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    // Answers the engine's JSON-RPC calls for one app over a WebSocket on loopback.
    private static async Task ServeEngine(WebSocket socket, List<string> methods, string script, string lineage)
    {
        // Maps each handle handed out by CreateSessionObject or GetObject to the definition it was
        // opened with, so a later GetLayout on that handle can pick its answer by qType.
        var objects = new Dictionary<int, JToken>();
        // A 64 KiB buffer; a larger message arrives in several frames that the inner loop appends
        // until EndOfMessage.
        var buffer = new byte[1 << 16];
        // The loop ends only when the client sends a close frame, which lets the server task
        // finish and Task.WhenAll(servers) return.
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the close frame so the client's close handshake completes instead of
                    // waiting.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);

            var request = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            var method = request["method"]!.ToString();
            methods.Add(method);
            var parameters = request["params"];
            JToken result = method switch
            {
                "OpenDoc" => JObject.Parse("""{"qReturn":{"qHandle":1}}"""),
                "GetAppLayout" => JObject.Parse("""{"qLayout":{"qHasScript":true}}"""),
                "GetScript" => new JObject { ["qScript"] = script },
                "GetIncludeFileContent" => new JObject { ["qContent"] = "SET vFolder = lib://Data/;" },
                "GetLineage" => new JObject { ["qLineage"] = JArray.Parse(lineage) },
                "GetTablesAndKeys" => JObject.Parse("""
                    {"qtr":[{"qName":"Customers","qNoOfRows":2,"qFields":[{"qName":"id","qKeyType":"PRIMARY_KEY"},{"qName":"name","qKeyType":"NOT_KEY"}]},
                            {"qName":"Orders","qNoOfRows":3,"qFields":[{"qName":"id","qKeyType":"PRIMARY_KEY"},{"qName":"amount","qKeyType":"NOT_KEY","qTags":["$numeric"]}]}]}
                    """),
                "CreateSessionObject" or "GetObject" => Open(objects, parameters![0]!),
                "GetLayout" => Layout(objects[request["handle"]!.Value<int>()]),
                "GetProperties" => JObject.Parse("""
                    {"qProp":{"qMetaDef":{"title":"Revenue"},"qHyperCubeDef":{
                      "qDimensions":[{"qDef":{"qFieldDefs":["name"]}}],
                      "qMeasures":[{"qDef":{"qDef":"Sum(amount)"}}]}}}
                    """),
                _ => throw new InvalidOperationException("unexpected engine call " + method)
            };
            // Echoes the request id so the client can match the reply to its pending call.
            var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = result };
            await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        static JToken Open(Dictionary<int, JToken> objects, JToken definition)
        {
            // Handle 1 is the document from OpenDoc, so objects are numbered from 2: the first is
            // 2, the next 3, and so on. Entries are never removed, so a handle is never reused.
            var handle = objects.Count + 2;
            objects[handle] = definition;
            return new JObject { ["qReturn"] = new JObject { ["qHandle"] = handle } };
        }

        // Chooses the layout by the definition's qInfo.qType. The sheet's barchart cell ch-1 is
        // the chart that fields link to, and vFolder's qIsScriptCreated flag later shows up as
        // "Yes" in the variable row.
        static JToken Layout(JToken definition) => definition["qInfo"]?["qType"]?.ToString() switch
        {
            "SheetList" => JObject.Parse("""
                {"qLayout":{"qAppObjectList":{"qItems":[{"qInfo":{"qId":"sh-1"},"qMeta":{"title":"Overview","published":true},
                  "qData":{"cells":[{"name":"ch-1","type":"barchart"}],"rank":1}}]}}}
                """),
            "MeasureList" => JObject.Parse("""
                {"qLayout":{"qMeasureList":{"qItems":[{"qInfo":{"qId":"m-1"},"qMeta":{"title":"Revenue"},"qData":{"expression":"Sum(amount)"}}]}}}
                """),
            "DimensionList" => JObject.Parse("""{"qLayout":{"qDimensionList":{"qItems":[]}}}"""),
            "VariableList" => JObject.Parse("""
                {"qLayout":{"qVariableList":{"qItems":[{"qName":"vFolder","qDefinition":"lib://Data/","qIsScriptCreated":true}]}}}
                """),
            "BookmarkList" => JObject.Parse("""{"qLayout":{"qBookmarkList":{"qItems":[]}}}"""),
            _ => throw new InvalidOperationException("unexpected object " + definition)
        };
    }

    /// <summary>
    /// Wires the processor to the fakes. headers and writers stay null unless a test needs QVD
    /// header sessions or producer scripts.
    /// </summary>
    private static QlikSenseOnPremProcessor Scanner(string outFolder, QlikSenseOnPremSettings settings, QrsHandler qrs,
        string script, string lineage, List<string> methods, List<Task> servers,
        QlikQvdHeaderSession.Connector? headers = null, Func<string, CancellationToken, Task<string>>? writers = null)
    {
        var options = new QlikSenseOnPremConnectionOptions { Host = Host };
        return new QlikSenseOnPremProcessor(outFolder, NullLoggerFactory.Instance, options, settings)
        {
            QrsConnector = () => new QrsRestClient(NullLoggerFactory.Instance, options, qrs),
            HeaderSessionConnector = headers,
            WriterSession = writers,
            AppEngineConnector = async (appId, ct) =>
            {
                // Port 0 lets the OS choose a free port, and the listener's LocalEndpoint then
                // reports the port it chose.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var client = new TcpClient();
                // The connect completes through the listen backlog before anything is accepted, so
                // awaiting the connect and then the accept in sequence does not block.
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, ct);
                var served = await listener.AcceptTcpClientAsync(ct);
                // Only one connection is needed per app; stopping the listener leaves the accepted
                // socket open.
                listener.Stop();
                // The server loop is started but not awaited here. It is stored so the test can
                // await it after Process.
                servers.Add(ServeEngine(WebSocket.CreateFromStream(served.GetStream(), new WebSocketCreationOptions { IsServer = true }),
                    methods, script, lineage));
                return new EngineWebSocketClient(options, appId,
                    WebSocket.CreateFromStream(client.GetStream(), new WebSocketCreationOptions { IsServer = false }));
            }
        };
    }

    /// <summary>
    /// Reads "{entity}.json" as an array of row arrays; the tests address columns by position.
    /// </summary>
    private static List<object?[]> Rows(string outFolder, string entity) =>
        JsonConvert.DeserializeObject<List<object?[]>>(File.ReadAllText(Path.Combine(outFolder, entity + ".json")))!;

    [Fact]
    public async Task Scan_reads_the_repository_and_the_engine_into_out_rows_with_script_lineage()
    {
        var outFolder = Directory.CreateTempSubdirectory("qlik-onprem").FullName;
        var qrs = new QrsHandler();
        var methods = new List<string>();
        var servers = new List<Task>();
        // EngineRetryCount 0 stops a failing engine call from being retried. The first lineage
        // statement contains a CTE named c and a literal holding "FROM x", both of which must not
        // become tables.
        var processor = Scanner(outFolder,
            new QlikSenseOnPremSettings { DataModelSource = QlikSenseOnPremSettings.DataModelSourceEngine, EngineRetryCount = 0 },
            qrs, Script, """
                [{"qDiscriminator":"Sales DB","qStatement":"SQL WITH c AS (SELECT 'FROM x' AS note) SELECT s.id, s.name FROM c, [sales].dbo.\"Customers\" s"},
                 {"qDiscriminator":"lib://Data/Orders.qvd"}]
                """, methods, servers);

        // Process returns the list of output files it wrote, 14 in this scenario.
        var files = await processor.Process();
        // Waits for every engine server loop, so the methods list is complete and any unexpected
        // call has already failed.
        await Task.WhenAll(servers);

        Assert.Equal(["/qrs/stream/full", "/qrs/app/full", "/qrs/dataconnection/full"], qrs.Paths);
        // The include must have been fetched, because vFolder, which names the stored QVD, is
        // defined only there.
        Assert.Contains("GetIncludeFileContent", methods);
        Assert.Equal(14, files.Count);

        var sources = Rows(outFolder, "core_qlik_sense_enterprise_source_table");
        // The statement's CTE and the FROM in its literal are no tables.
        var database = Assert.Single(sources, s => (string?)s[3] == "LibConnection");
        Assert.Equal("dc-1", database[1]);
        // SQLOLEDB maps to sqlserver, Data Source gives sqlhost and Initial Catalog gives sales.
        // The schema and table come from [sales].dbo."Customers", and the last cell is the
        // upper-cased identity key SALES|DBO|CUSTOMERS.
        Assert.Equal(["sqlserver", "sqlhost", "sales", "dbo", "Customers", "SALES|DBO|CUSTOMERS"], database[4..10]);
        // The QVD the app reads and the QVD its STORE writes, the latter named through the included variable.
        var qvds = sources.Where(s => (string?)s[3] == "LibFile").ToList();
        // Sorted, so the check does not depend on the order in which the processor writes rows.
        Assert.Equal(["Customers.qvd", "Orders.qvd"], qvds.Select(s => (string?)s[8]).Order());
        Assert.All(qvds, s => Assert.Equal("dc-2", s[1]));

        // Projects each relation to (from, to, type) so whole triples can be matched.
        var relations = Rows(outFolder, "core_qlik_sense_enterprise_relation").Select(r => ((string?)r[0], (string?)r[1], (string?)r[2])).ToList();
        var databaseKey = (string?)database[0];
        var storedKey = (string?)qvds.Single(s => (string?)s[8] == "Customers.qvd")[0];
        // The chain runs from app to database, from table to database, and from stored QVD to the
        // Customers table that fed it. The name field links to chart ch-1, and master measure m-1
        // links to the field Sum(amount) reads.
        Assert.Contains((AppId, databaseKey, "core_hasDataSource"), relations);
        Assert.Contains(($"{AppId}-Customers", databaseKey, "core_hasDataSource"), relations);
        Assert.Contains((storedKey, $"{AppId}-Customers", "core_hasDataSource"), relations);
        Assert.Contains(($"{AppId}-Customers-name", $"{AppId}-ch-1", "core_qlik_sense_enterprise_field_used_in_chart"), relations);
        Assert.Contains(($"{AppId}-m-1", $"{AppId}-Orders-amount", "core_hasDataSource"), relations);

        var sections = Rows(outFolder, "core_qlik_sense_enterprise_script_section");
        // Sections follow the ///$tab markers in script order.
        Assert.Equal(["Main", "Orders"], sections.Select(s => (string?)s[3]));
        // Column 5 of the only variable row carries "Yes" for a script-created variable.
        Assert.Equal("Yes", Rows(outFolder, "core_qlik_sense_enterprise_variable").Single()[5]);
    }

    [Fact]
    public async Task Qvd_header_read_in_a_session_app_is_segmented_by_its_writer_script()
    {
        const string writer = "11111111-2222-3333-4444-555555555555";
        var outFolder = Directory.CreateTempSubdirectory("qlik-onprem").FullName;
        // Maps the numeric id that the processor's generated script gives each QVD path, so
        // GetTableData can answer with the id the processor expects.
        var paths = new Dictionary<int, string>();
        var readScripts = new List<string>();

        // The header lists both loads of the writer's reload but no STORE, so the header alone cannot tell which fed the file.
        Task<JToken?> Session(string method, JToken? parameters, int handle, CancellationToken ct)
        {
            // Captures every "LOAD <n> AS qvd_hid, CreatorDoc FROM [path]" pair from the script
            // the processor sets.
            if (method == "SetScript")
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(parameters!["qScript"]!.ToString(),
                             @"LOAD (\d+) AS qvd_hid, CreatorDoc FROM \[([^\]]+)\]"))
                    paths[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
            // Builds a table row: an int cell carries both qNum and qText, and any other cell
            // carries qText only.
            static JObject Row(params object[] cells) => new()
            {
                ["qValue"] = new JArray(cells.Select(c => c is int n ? new JObject { ["qNum"] = n, ["qText"] = n.ToString() } : new JObject { ["qText"] = c.ToString() }))
            };
            return Task.FromResult<JToken?>(method switch
            {
                "CreateSessionApp" => JObject.Parse("""{"qReturn":{"qHandle":5}}"""),
                "DoReload" => JObject.Parse("""{"qReturn":true}"""),
                "GetTableData" when paths.Single(p => p.Value == "lib://Data/Customers.qvd").Key is var id => new JObject
                {
                    ["qData"] = parameters!["qTableName"]!.ToString() switch
                    {
                        "TorlatroQvdHeader" => new JArray(Row(id, $@"C:\Apps\{writer}")),
                        "TorlatroQvdLineage" => new JArray(Row(id, 1, "Sales DB"), Row(id, 2, "Sales DB")),
                        "TorlatroQvdStatement" => new JArray(Row(id, 1, "SQL SELECT * FROM sales.dbo.Customers"), Row(id, 2, "SQL SELECT * FROM sales.dbo.Regions")),
                        _ => new JArray()
                    }
                },
                _ => new JObject()
            });
        }

        var servers = new List<Task>();
        var processor = Scanner(outFolder,
            new QlikSenseOnPremSettings
            {
                DataModelSource = QlikSenseOnPremSettings.DataModelSourceEngine, EngineRetryCount = 0, EmitScriptSections = false,
                ReadQvdHeaders = true, ReadProducerScripts = true, ApplicationIds = [AppId]
            },
            new QrsHandler($$""",{"id":"{{writer}}","name":"Writer"}"""),
            "Orders: LOAD * FROM [lib://Data/Customers.qvd] (qvd);", """[{"qDiscriminator":"lib://Data/Customers.qvd"}]""",
            [], servers,
            _ => Task.FromResult<(Func<string, JToken?, int, CancellationToken, Task<JToken?>>, Func<Task>)>((Session, () => Task.CompletedTask)),
            (appId, _) =>
            {
                readScripts.Add(appId);
                return Task.FromResult("LIB CONNECT TO 'Sales DB';\nC: SQL SELECT * FROM sales.dbo.Customers;\n" +
                                       "R: SQL SELECT * FROM sales.dbo.Regions;\nSTORE C INTO [lib://Data/Customers.qvd] (qvd);\n");
            });

        await processor.Process();
        await Task.WhenAll(servers);

        // The writer id is taken from the CreatorDoc path, and that app's script is read exactly
        // once.
        Assert.Equal([writer], readScripts);
        var sources = Rows(outFolder, "core_qlik_sense_enterprise_source_table");
        var qvd = (string?)sources.Single(s => (string?)s[8] == "Customers.qvd")[0];
        var customers = (string?)Assert.Single(sources, s => (string?)s[3] == "LibConnection")[0];
        // Only one database source may exist even though the header listed two statements, and the
        // QVD links to it as the source that fed it.
        Assert.Contains([qvd, customers, "core_hasDataSource"], Rows(outFolder, "core_qlik_sense_enterprise_relation"));
    }

    [Theory]
    [InlineData("lib://Data/Sub/Orders.qvd (qvd)", null, "LibFile", "Data", "Sub/Orders.qvd", null, null, "Orders.qvd")]
    [InlineData("{LIB CONNECT TO 'Sales DB';}", "SQL SELECT * FROM dw.dbo.Orders", "LibConnection", "Sales DB", null, "dw", "dbo", "Orders")]
    [InlineData(@"\\srv\share\x.csv", null, "FilePath", null, @"\\srv\share\x.csv", null, null, "x.csv")]
    [InlineData("RESIDENT Temp;", null, "Resident", null, null, null, null, "Temp")]
    [InlineData("Sales DB (corp_ann)", null, "Unknown", null, null, null, null, null)]
    public void Parse_classifies_a_lineage_discriminator(string discriminator, string? statement, string kind,
        string? connection, string? path, string? database, string? schema, string? table)
    {
        var parsed = QlikSenseOnPremLineage.Parse(discriminator, statement);

        // Comparing one tuple reports all six fields in a single failure.
        Assert.Equal((kind, connection, path, database, schema, table),
            (parsed.Kind.ToString(), parsed.ConnectionName, parsed.Path, parsed.Database, parsed.Schema, parsed.Table));
    }

    [Theory]
    [InlineData("Provider=SQLOLEDB.1;Data Source=sqlhost;Initial Catalog=sales;", "OLEDB", "sqlserver", "sqlhost", "sales", false)]
    [InlineData("Provider=OraOLEDB.Oracle;Data Source=PRODTNS;", "OLEDB", "oracle", null, "PRODTNS", true)]
    [InlineData("Driver={Oracle in OraClient};DBQ=dbhost:1521/SALESSVC;", "ODBC", "oracle", "dbhost", "SALESSVC", true)]
    [InlineData("CUSTOM CONNECT TO \"provider=QvOdbcConnectorPackage.exe;driver=postgres;host=pg1;port=5432;db=shop;\"", "QvOdbcConnectorPackage.exe", "postgresql", "pg1", "shop", false)]
    [InlineData(@"C:\QlikData\", "folder", "folder", null, null, false)]
    public void ParseConnectionString_reads_system_host_and_database(string connectionString, string type,
        string system, string? host, string? database, bool fromAlias)
    {
        // The Oracle cases name a TNS alias or a service rather than a database, so fromAlias is
        // true. The custom connector string is read from inside its quoted provider text, and a
        // folder yields no host or database.
        var target = QlikSenseOnPremLineage.ParseConnectionString(connectionString, type);

        Assert.Equal(new QlikConnectionTarget(system, host, database, fromAlias), target);
        // IdentityDatabase drops the database when it came from an alias. For example, PRODTNS
        // gives null, while sales stays sales.
        Assert.Equal(fromAlias ? null : database, target.IdentityDatabase);
    }

    [Fact]
    public void Settings_keep_their_defaults_where_the_json_holds_a_placeholder()
    {
        // "<max apps>" and "{{emit}}" are literal placeholder strings and must leave MaxApps at 0
        // and EmitCharts at true. The string "5" still converts to the number 5.
        var settings = JsonConvert.DeserializeObject<QlikSenseOnPremSettings>(
            """{"MaxApps":"<max apps>","EmitCharts":"{{emit}}","EngineRetryCount":"5","ReadQvdHeaders":true}""")!;

        Assert.Equal((0, true, 5, true), (settings.MaxApps, settings.EmitCharts, settings.EngineRetryCount, settings.ReadQvdHeaders));
    }

    [Fact]
    public async Task Producer_pass_reads_each_writer_once_and_skips_scanned_unknown_and_refused_apps()
    {
        const string writer = "11111111-2222-3333-4444-555555555555";
        const string refusing = "66666666-7777-8888-9999-000000000000";
        const string unknown = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
        var reads = new List<string>();
        // AppId is listed both as scanned and as known. writer and refusing are known but not
        // scanned.
        var pass = new QlikProducerScriptPass(0, 0, [AppId], [AppId, writer, refusing], [],
            (appId, _) =>
            {
                reads.Add(appId);
                // The refusing app fails OpenDoc with code 5, which should count as a denial
                // rather than end the pass.
                return appId == refusing
                    ? throw new QlikEngineRequestException("OpenDoc", JObject.Parse("""{"code":5}"""))
                    : Task.FromResult("T: LOAD * INLINE [a\n1]; STORE T INTO [lib://Data/t.qvd] (qvd);");
            }, null, null, null, new Dictionary<string, string>());
        QlikQvdHeader Header(string key, string? creator) => new() { SourceKey = key, CreatorDoc = creator };

        // Header a uses an upper-case id inside a path and b the bare id, so both resolve to
        // writer, which must be read once. c is in scope, d is unknown, e names a non-app
        // document, f has no creator, and g refuses.
        await pass.SegmentAsync(new QlikSourceLineageBuilder(),
        [
            Header("a", $@"C:\Apps\{writer.ToUpperInvariant()}"), Header("b", writer), Header("c", AppId),
            Header("d", unknown), Header("e", "Sales.qvw"), Header("f", null), Header("g", refusing)
        ], [], CancellationToken.None);

        // Reads happen only for the two distinct known, out-of-scope apps, in the order they were
        // first seen.
        Assert.Equal([writer, refusing], reads);
        var stats = pass.Stats;
        // DistinctApps counts writer and refusing, and Opened counts only writer, because refusing
        // failed at OpenDoc.
        Assert.Equal((1, 1, 1, 1, 2, 1), (stats.SkippedInScope, stats.SkippedUnknownApp, stats.CreatorNotAnApp,
            stats.WithoutCreator, stats.DistinctApps, stats.Opened));
        Assert.Equal(1, stats.Denied["OpenDoc"]);
        // With one denial recorded, the summary is expected to be a warning.
        Assert.True(pass.SummaryIsWarning);
    }
}
