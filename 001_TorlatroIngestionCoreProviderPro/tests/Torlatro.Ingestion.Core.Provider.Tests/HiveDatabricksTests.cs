using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Hive.Service.Rpc.Thrift;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;
using Thrift.Transport.Client;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks;
using Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;
using Torlatro.Ingestion.Core.Provider.Providers.Hive;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class HiveDatabricksTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("hive-dbx-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static QueryRequest Query(string messageType, string sql) =>
        new(null!, new IngestionQueryVm { MessageType = messageType, Query = sql });

    // ---- Apache Hive: a HiveServer2 on loopback, built on the same Thrift structs ----

    /// <summary>
    /// Answers SASL PLAIN, then OpenSession, GetInfo, ExecuteStatement, GetResultSetMetadata, FetchResults
    /// (one row per page) and the closes; a statement's result comes from the test's table, none gives an
    /// empty result.
    /// </summary>
    private sealed class HiveServer2 : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Func<string, (string[] Columns, string?[][] Rows)?> _answer;
        private readonly Dictionary<string, (string[] Columns, Queue<string?[]> Rows)> _operations = [];
        public List<string> Statements { get; } = [];
        public string? SaslUser { get; private set; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public HiveServer2(Func<string, (string[], string?[][])?> answer)
        {
            _answer = answer;
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var tcp = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(tcp));
                }
            });
        }

        public void Dispose() => _listener.Stop();

        private async Task Serve(TcpClient tcp)
        {
            using var _ = tcp;
            var stream = tcp.GetStream();
            await ReadSasl(stream);                               // START PLAIN
            SaslUser = Encoding.UTF8.GetString(await ReadSasl(stream)).Split('\0')[1];
            await stream.WriteAsync(new byte[] { 5, 0, 0, 0, 0 }); // COMPLETE
            var protocol = new TBinaryProtocol(new TFramedTransport(new TStreamTransport(stream, stream, new TConfiguration())));
            var ct = CancellationToken.None;
            while (true)
            {
                TMessage message;
                try { message = await protocol.ReadMessageBeginAsync(ct); }
                catch (Exception) { return; }
                var ok = new TStatus { StatusCode = TStatusCode.SUCCESS_STATUS };
                TBase reply;
                switch (message.Name)
                {
                    case "OpenSession":
                        var open = await Args<TOpenSessionReq>(protocol);
                        reply = open.Client_protocol == TProtocolVersion.HIVE_CLI_SERVICE_PROTOCOL_V10
                            ? new TOpenSessionResp { Status = ok, SessionHandle = new TSessionHandle { SessionId = Handle() } }
                            : new TOpenSessionResp { Status = new TStatus { StatusCode = TStatusCode.ERROR_STATUS, ErrorMessage = "client_protocol" } };
                        break;
                    case "GetInfo":
                        var info = await Args<TGetInfoReq>(protocol);
                        reply = new TGetInfoResp { Status = ok, InfoValue = new TGetInfoValue { StringValue = info.InfoType == TGetInfoType.CLI_DBMS_NAME ? "Apache Hive" : "3.1.3" } };
                        break;
                    case "ExecuteStatement":
                        var exec = await Args<TExecuteStatementReq>(protocol);
                        lock (Statements) Statements.Add(exec.Statement);
                        var (columns, rows) = _answer(exec.Statement) ?? ([], []);
                        var handle = new TOperationHandle { OperationId = Handle(), OperationType = TOperationType.EXECUTE_STATEMENT, HasResultSet = true };
                        _operations[Convert.ToBase64String(handle.OperationId.Guid)] = (columns, new Queue<string?[]>(rows));
                        reply = new TExecuteStatementResp { Status = ok, OperationHandle = handle };
                        break;
                    case "GetResultSetMetadata":
                        var meta = await Args<TGetResultSetMetadataReq>(protocol);
                        reply = new TGetResultSetMetadataResp
                        {
                            Status = ok,
                            Schema = new TTableSchema { Columns = Operation(meta.OperationHandle).Columns.Select(c => new TColumnDesc { ColumnName = c }).ToList() }
                        };
                        break;
                    case "FetchResults":
                        var fetch = await Args<TFetchResultsReq>(protocol);
                        var op = Operation(fetch.OperationHandle);
                        var page = op.Rows.Count > 0 ? [op.Rows.Dequeue()] : System.Array.Empty<string?[]>();
                        reply = new TFetchResultsResp
                        {
                            Status = ok,
                            HasMoreRows = op.Rows.Count > 0,
                            Results = new TRowSet
                            {
                                Columns = op.Columns.Select((_, i) => new TColumn
                                {
                                    StringVal = new TStringColumn
                                    {
                                        Values = page.Select(r => r[i] ?? "").ToList(),
                                        Nulls = [(byte)page.Select((r, n) => r[i] is null ? 1 << n : 0).Sum()]
                                    }
                                }).ToList()
                            }
                        };
                        break;
                    case "CloseOperation":
                        await Args<TCloseOperationReq>(protocol);
                        reply = new TCloseOperationResp { Status = ok };
                        break;
                    default:
                        await Args<TCloseSessionReq>(protocol);
                        reply = new TCloseSessionResp { Status = ok };
                        break;
                }

                await protocol.WriteMessageBeginAsync(new TMessage(message.Name, TMessageType.Reply, message.SeqID), ct);
                await protocol.WriteStructBeginAsync(new TStruct("result"), ct);
                await protocol.WriteFieldBeginAsync(new TField("success", TType.Struct, 0), ct);
                await reply.WriteAsync(protocol, ct);
                await protocol.WriteFieldEndAsync(ct);
                await protocol.WriteFieldStopAsync(ct);
                await protocol.WriteStructEndAsync(ct);
                await protocol.WriteMessageEndAsync(ct);
                await protocol.Transport.FlushAsync(ct);
            }
        }

        private (string[] Columns, Queue<string?[]> Rows) Operation(TOperationHandle handle) =>
            _operations[Convert.ToBase64String(handle.OperationId.Guid)];

        private static THandleIdentifier Handle() => new() { Guid = Guid.NewGuid().ToByteArray(), Secret = Guid.NewGuid().ToByteArray() };

        private static async Task<T> Args<T>(TProtocol protocol) where T : TBase, new()
        {
            var req = new T();
            await protocol.ReadStructBeginAsync(default);
            while (true)
            {
                var field = await protocol.ReadFieldBeginAsync(default);
                if (field.Type == TType.Stop) break;
                if (field.ID == 1) await req.ReadAsync(protocol, default);
                else await TProtocolUtil.SkipAsync(protocol, field.Type, default);
                await protocol.ReadFieldEndAsync(default);
            }
            await protocol.ReadStructEndAsync(default);
            await protocol.ReadMessageEndAsync(default);
            return req;
        }

        private static async Task<byte[]> ReadSasl(NetworkStream stream)
        {
            var header = new byte[5];
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
            await stream.ReadExactlyAsync(payload);
            return payload;
        }
    }

    private static readonly string[] DescribeColumns = ["col_name", "data_type", "comment"];

    private static (string[], string?[][])? HiveCatalog(string sql) => sql switch
    {
        "SHOW DATABASES" => (["database_name"], [["sales"], ["tmp_scratch"]]),
        "SHOW TABLES IN `sales`" => (["tab_name"], [["orders"], ["bak_orders"]]),
        "DESCRIBE FORMATTED `sales`.`orders`" => (DescribeColumns,
        [
            ["# col_name", "data_type", "comment"],
            ["id", "int", null],
            ["amount", "decimal(10,2)", "order total"],
            ["", null, null],
            ["# Detailed Table Information", null, null],
            ["Database:", "sales", null],
            ["Owner:", "etl", null],
            ["Table Type:", "MANAGED_TABLE", null],
        ]),
        "SELECT id, note FROM sales.orders" => (["id", "note"], [["1", "first"], ["2", null], ["3", "third"]]),
        _ => null,
    };

    [Fact]
    public async Task Hive_scan_writes_the_catalog_in_scope_and_the_package_query_rows_paged_with_nulls()
    {
        using var server = new HiveServer2(HiveCatalog);
        var provider = new HiveProvider(NullLoggerFactory.Instance,
            new HiveConnectionOptions { Host = "127.0.0.1", Port = server.Port, Username = "scanner", Password = "pw" },
            new HiveSettings { DatabaseExcludeRegexp = "^tmp_", TableExcludeRegexp = "^bak_" });
        provider.SetQueries([Query("hive_orders", "SELECT id, note FROM sales.orders")]);

        var files = await provider.FetchDataFromApis(_folder);

        Assert.Equal("scanner", server.SaslUser);
        var tables = File.ReadAllText(files.Single(f => f.Item1 == "core_apache_hive_table").Item2);
        Assert.Contains("orders", tables);
        Assert.DoesNotContain("bak_orders", tables);
        Assert.Contains("order total", File.ReadAllText(files.Single(f => f.Item1 == "core_apache_hive_table_column").Item2));
        Assert.DoesNotContain(server.Statements, s => s.Contains("tmp_scratch") || s.Contains("bak_orders"));
        var rows = JArray.Parse(File.ReadAllText(files.Single(f => f.Item1 == "hive_orders").Item2));
        Assert.Equal("[[\"1\",\"first\"],[\"2\",null],[\"3\",\"third\"]]", rows.ToString(Newtonsoft.Json.Formatting.None));
    }

    // ---- Databricks: REST and SQL statements served in the test process ----

    private sealed class Served(Func<HttpRequestMessage, string, HttpResponseMessage> route) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (Requests) Requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery} {body}");
            return route(request, body);
        }
    }

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JToken.FromObject(value).ToString(), Encoding.UTF8, "application/json") };

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory, IProxyHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, false);
        public HttpClient GetClient(string proxyHost, string proxyPort) => new(handler, false);
        public HttpClient GetClient(string proxyProtocol, string proxyHost, string proxyPort, bool? bypassOnLocal = false) => new(handler, false);
        public HttpMessageHandler GetHandler(string proxyHost, string proxyPort) => handler;
    }

    // A SUCCEEDED statement whose rows lie behind one external link.
    private static object Statement(string id, string[] columns, int rows, string link) => new
    {
        statement_id = id,
        status = new { state = "SUCCEEDED" },
        manifest = new
        {
            total_row_count = rows,
            total_chunk_count = 1,
            schema = new { columns = columns.Select(c => new { name = c, type_name = "STRING" }) }
        },
        result = new { external_links = new[] { new { chunk_index = 0, external_link = link } } }
    };

    [Fact]
    public async Task Databricks_custom_mode_runs_the_package_query_over_the_catalogs_left_by_the_exclude_list()
    {
        var handler = new Served((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/2.0/sql/statements" when body.Contains("information_schema.catalogs") =>
                Json(Statement("s1", ["catalog_name"], 2, "http://203.0.113.20/links/catalogs")),
            "/api/2.0/sql/statements" => Json(Statement("s2", ["table_name", "table_catalog"], 1, "http://203.0.113.20/links/tables")),
            "/links/catalogs" => Json(new[] { new[] { "main" }, new[] { "scratch" } }),
            "/links/tables" => Json(new[] { new[] { "orders", "main" } }),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var provider = new DatabricksProvider(NullLoggerFactory.Instance, new Clients(handler), new TimeService(),
            new DatabricksConnectionOptions { Hostname = "http://203.0.113.10", AuthMode = "pat", PersonalAccessToken = "dapi-test", WarehouseId = "wh1" },
            new DatabricksSettings { ProviderMode = "custom", CatalogsExcludeList = ["scratch"] });
        provider.SetQueries([Query("dbx_tables", "SELECT table_name, table_catalog FROM system.information_schema.tables WHERE table_catalog IN (:catalogs)")]);

        var files = await provider.FetchDataFromApis(_folder);

        var (messageType, path) = Assert.Single(files);
        Assert.Equal("dbx_tables", messageType);
        Assert.Equal("[[\"orders\",\"main\"]]", JArray.Parse(File.ReadAllText(path)).ToString(Newtonsoft.Json.Formatting.None));
        var query = Assert.Single(handler.Requests, r => r.Contains("information_schema.tables"));
        Assert.Contains("IN ('main')", query);
        Assert.Contains("\"warehouse_id\":\"wh1\"", query);
    }

    private static readonly string[] DatabricksPackage =
    [
        "catalog", "schema", "table", "view", "materialized_view", "metric_view", "column_table", "column_view",
        "materialized_view_column", "volume", "function", "tag", "column_mask", "row_filter", "data_classification",
        "constraint", "warehouse", "job", "pipeline", "table_lineage", "column_lineage", "fk_relation",
    ];

    [Fact]
    public async Task Databricks_scan_warms_the_warehouse_then_saves_the_package_rows_and_the_metastore()
    {
        var handler = new Served((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/2.1/unity-catalog/metastore_summary" => Json(new { metastore_id = "m1", name = "prod" }),
            "/api/2.0/sql/statements" when body.Contains("information_schema.catalogs") =>
                Json(Statement("s1", ["catalog_name"], 1, "https://203.0.113.20/links/catalogs")),
            "/api/2.0/sql/statements" when body.Contains("-- core_databricks_v2_table\"") =>
                Json(Statement("s2", ["object_key", "name"], 1, "https://203.0.113.20/links/tables")),
            "/api/2.0/sql/statements" => Json(new { statement_id = "s0", status = new { state = "SUCCEEDED" }, manifest = new { total_chunk_count = 0 } }),
            "/links/catalogs" => Json(new[] { new[] { "main" } }),
            "/links/tables" => Json(new[] { new[] { "t:main.sales.orders", "orders" } }),
            _ => Json(new { }),
        });
        var provider = new DatabricksProvider(NullLoggerFactory.Instance, new Clients(handler), new TimeService(),
            new DatabricksConnectionOptions { Hostname = "203.0.113.10", AuthMode = "pat", PersonalAccessToken = "dapi-test", WarehouseId = "wh1", WorkspaceId = "42" },
            new DatabricksSettings());
        provider.SetQueries(DatabricksPackage.Select(k => Query("core_databricks_v2_" + k, "SELECT * FROM x -- core_databricks_v2_" + k)).ToList());

        var files = (await provider.FetchDataFromApis(_folder)).ToDictionary(f => f.MessageType, f => f.FilePath);

        var statements = handler.Requests.Where(r => r.StartsWith("POST /api/2.0/sql/statements")).ToList();
        Assert.Contains("\"statement\":\"SELECT 1\"", statements[0]);
        Assert.Contains("orders", File.ReadAllText(files["core_databricks_v2_table"]));
        Assert.Contains("mst:m1", File.ReadAllText(files["core_databricks_v2_metastore"]));
    }

    [Fact]
    public async Task Databricks_catalog_options_follow_page_tokens_and_refuse_a_repeated_one()
    {
        HttpResponseMessage Page(string? token, bool loop) => token switch
        {
            null => Json(new { catalogs = new[] { new { name = "sales", browse_only = true } }, next_page_token = "p2" }),
            _ => Json(new { catalogs = new[] { new { name = "hr", browse_only = false } }, next_page_token = loop ? "p2" : "" }),
        };
        DatabricksProvider Provider(bool loop) => new(NullLoggerFactory.Instance,
            new Clients(new Served((request, _) => Page(request.RequestUri!.Query.Contains("page_token=p2") ? "p2" : null, loop))),
            new TimeService(), new DatabricksConnectionOptions { Hostname = "203.0.113.10", AuthMode = "pat", PersonalAccessToken = "dapi-test" },
            new DatabricksSettings());

        var options = await Provider(false).GetOptions("databricks.catalogs", new Dictionary<string, string>(), default);

        Assert.Equal(["hr", "sales"], options.Select(o => o.Value));
        Assert.Equal("true", options[1].Attributes!["browseOnly"]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Provider(true).GetOptions("databricks.catalogs", new Dictionary<string, string>(), default));
    }

    private static byte[] ArrowStream(string[] columns, string[] values)
    {
        var batch = new RecordBatch.Builder();
        for (var i = 0; i < columns.Length; i++)
        {
            var value = values[i];
            batch.Append(columns[i], true, b => b.String(s => s.Append(value)));
        }
        var record = batch.Build();
        using var stream = new MemoryStream();
        using (var writer = new ArrowStreamWriter(stream, record.Schema, leaveOpen: true))
        {
            writer.WriteRecordBatch(record);
            writer.WriteEnd();
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task Databricks_old_yields_the_named_catalog_its_schemas_and_table_lineage_read_from_an_arrow_stream()
    {
        var handler = new Served((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/2.1/unity-catalog/catalogs" => Json(new { catalogs = new[] { new { name = "main" }, new { name = "other" } } }),
            "/api/2.1/unity-catalog/catalogs/main" => Json(new { name = "main", owner = "admins" }),
            "/api/2.1/unity-catalog/schemas" => Json(new { schemas = new[] { new { name = "information_schema" }, new { name = "sales" } } }),
            "/api/2.1/unity-catalog/tables" => Json(new
            {
                tables = new object[]
                {
                    new { name = "orders", table_type = "MANAGED" },
                    new { name = "orders_v", table_type = "VIEW" },
                }
            }),
            "/api/2.0/sql/statements" => Json(Statement("s1", ["source_table_full_name", "target_table_full_name"], 1, "https://203.0.113.20/links/lineage")),
            "/links/lineage" => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(ArrowStream(["source_table_full_name", "target_table_full_name"], ["main.sales.orders", "main.sales.orders_v"]))
            },
            _ => Json(new { }),
        });
        var provider = new DatabricksOldProvider(NullLogger<DatabricksOldProvider>.Instance,
            new DatabricksOldConnectionOptions { ApiUrl = "https://203.0.113.10", AuthToken = "dapi-test" },
            new DatabricksOldProviderSettings { CatalogNames = ["main"], WarehouseId = "wh1", LoadTableLineageViaStatements = true, UseArrowStream = true },
            new Clients(handler), new TimeService());

        var items = new List<(string Type, JToken Data)>();
        await foreach (var item in provider.FetchProviderSpecific())
            items.Add(item);

        Assert.Equal(["core_databricks_api_catalog", "core_databricks_api_schema", "core_databricks_api_table_lineage"], items.Select(i => i.Type));
        Assert.Equal("main", items[0].Data["name"]!.ToString());
        Assert.Equal("sales", items[1].Data["name"]!.ToString());
        Assert.Equal("orders", items[1].Data["tables"]!.Single()["name"]!.ToString());
        Assert.Equal("orders_v", items[1].Data["views"]!.Single()["name"]!.ToString());
        Assert.Equal("[[\"main.sales.orders\",\"main.sales.orders_v\"]]",
            items[2].Data.SelectToken("result.data_array")!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Contains(handler.Requests, r => r.StartsWith("POST /api/2.0/sql/statements") && r.Contains("ARROW_STREAM"));
        Assert.DoesNotContain(handler.Requests, r => r.Contains("other"));
    }
}
