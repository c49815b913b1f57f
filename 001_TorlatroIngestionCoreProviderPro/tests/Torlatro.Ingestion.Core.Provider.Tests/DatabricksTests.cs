/*
 * Runs both Databricks providers against an in-process HTTP handler in place of a workspace.
 * Served records each request as "METHOD path body" and routes it by path to canned JSON or bytes.
 * Clients hands that same handler to every HttpClient the providers ask for, through both
 * IHttpClientFactory and the proxy factory. Statement builds a finished SQL statement whose rows
 * sit behind a single external link, which the same handler also serves. The tests check the files
 * the providers write or the items they yield, and which requests they sent.
 */
using System.Net;
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks;
using Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class DatabricksTests : IDisposable
{
    /// <summary>
    /// Each test gets its own output folder, and Dispose removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dbx-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The run input is null; these tests supply only the message type and the SQL text.
    /// </summary>
    private static QueryRequest Query(string messageType, string sql) =>
        new(null!, new IngestionQueryVm { MessageType = messageType, Query = sql });

    // ---- Databricks: REST and SQL statements served in the test process ----

    private sealed class Served(Func<HttpRequestMessage, string, HttpResponseMessage> route) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before routing so that routes can match on the statement text.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            // The lock guards the list in case requests arrive on several threads.
            lock (Requests) Requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery} {body}");
            return route(request, body);
        }
    }

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JToken.FromObject(value).ToString(), Encoding.UTF8, "application/json") };

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory, IProxyHttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false, so disposing one client leaves the shared handler usable for
        /// the next.
        /// </summary>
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

    /// <summary>
    /// These are the message-type suffixes of the v2 package. Each becomes a query whose SQL ends
    /// in a marker comment naming its key, so the handler can tell the posted statements apart.
    /// </summary>
    private static readonly string[] DatabricksPackage =
    [
        "catalog", "schema", "table", "view", "materialized_view", "metric_view", "column_table", "column_view",
        "materialized_view_column", "volume", "function", "tag", "column_mask", "row_filter", "data_classification",
        "constraint", "warehouse", "job", "pipeline", "table_lineage", "column_lineage", "fk_relation",
    ];

    [Fact]
    public async Task Databricks_scan_warms_the_warehouse_then_saves_the_package_rows_and_the_metastore()
    {
        // The table route matches its marker followed by an escaped quote, the end of the JSON
        // statement string. That keeps it from matching longer keys such as table_lineage.
        // Unmatched statements succeed with zero chunks and so yield no rows.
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

        // The result includes a metastore file although no query asks for one.
        var files = (await provider.FetchDataFromApis(_folder)).ToDictionary(f => f.MessageType, f => f.FilePath);

        var statements = handler.Requests.Where(r => r.StartsWith("POST /api/2.0/sql/statements")).ToList();
        // The first statement posted is "SELECT 1", which warms the warehouse before any package
        // query runs.
        Assert.Contains("\"statement\":\"SELECT 1\"", statements[0]);
        Assert.Contains("orders", File.ReadAllText(files["core_databricks_v2_table"]));
        // The metastore id m1 is saved with a "mst:" prefix.
        Assert.Contains("mst:m1", File.ReadAllText(files["core_databricks_v2_metastore"]));
    }

    [Fact]
    public async Task Databricks_catalog_options_follow_page_tokens_and_refuse_a_repeated_one()
    {
        // The first page, requested without a token, returns sales and the token p2. The p2 page
        // returns hr with an empty token to stop, or p2 again when loop is set.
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

        // Pages are merged and sorted by name, so hr comes before sales. browse_only on sales
        // becomes the "browseOnly" attribute "true".
        Assert.Equal(["hr", "sales"], options.Select(o => o.Value));
        Assert.Equal("true", options[1].Attributes!["browseOnly"]);
        // A token that repeats raises InvalidOperationException instead of paging forever.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Provider(true).GetOptions("databricks.catalogs", new Dictionary<string, string>(), default));
    }

    /// <summary>
    /// Builds an Arrow IPC stream holding one record batch, with one nullable string column per
    /// name and one row.
    /// </summary>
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
        // leaveOpen keeps the memory stream alive after the writer is disposed. WriteEnd adds the
        // end-of-stream marker.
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
        // The workspace has two catalogs but only main is configured. Its schemas include
        // information_schema, and its tables include one managed table and one view.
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

        // Exactly three items come back, so information_schema yields no schema item and the
        // catalog other is never visited.
        Assert.Equal(["core_databricks_api_catalog", "core_databricks_api_schema", "core_databricks_api_table_lineage"], items.Select(i => i.Type));
        Assert.Equal("main", items[0].Data["name"]!.ToString());
        Assert.Equal("sales", items[1].Data["name"]!.ToString());
        // Tables and views are split by table_type into separate lists on the schema item.
        Assert.Equal("orders", items[1].Data["tables"]!.Single()["name"]!.ToString());
        Assert.Equal("orders_v", items[1].Data["views"]!.Single()["name"]!.ToString());
        // The lineage rows decoded from the Arrow stream are placed back into result.data_array as
        // JSON string arrays.
        Assert.Equal("[[\"main.sales.orders\",\"main.sales.orders_v\"]]",
            items[2].Data.SelectToken("result.data_array")!.ToString(Newtonsoft.Json.Formatting.None));
        // UseArrowStream makes the posted statement ask for the ARROW_STREAM format.
        Assert.Contains(handler.Requests, r => r.StartsWith("POST /api/2.0/sql/statements") && r.Contains("ARROW_STREAM"));
        Assert.DoesNotContain(handler.Requests, r => r.Contains("other"));
    }
}
