/*
 * Runs the BI providers against canned HTTP answers and model files on disk, with no network.
 * Served turns each request into a "METHOD host/path" key, records it, and answers from a route.
 * Clients and ProxyClients hand that handler to providers that ask a factory for clients.
 * SsasDatabases writes model files into the per-test temp folder and points ANALYSIS_SERVICES_ROOT
 * there; Dispose clears the variable before deleting the folder. Tests check the files or results
 * a provider yields and, for filters and paging limits, which requests it did or did not send.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw;
using Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Visehub;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class BiProvidersTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder for the model
    /// files and for the output files the providers write.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bi-tests-").FullName;

    public void Dispose()
    {
        // The variable is process-wide; clearing it keeps a later test from looking in a folder
        // that is about to be deleted.
        Environment.SetEnvironmentVariable("ANALYSIS_SERVICES_ROOT", null);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Answers requests in the test process: the route gets "METHOD host/path?query" and the body,
    /// and returns the JSON to send (null answers 404). Requests keeps each request with its body.
    /// </summary>
    private sealed class Served(Func<string, string?, string?> route) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before routing so routes can match on it, as the GraphQL route of
            // the TableauProvider test does with the query name and cursor.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            // The key drops scheme and port and unescapes path and query, so routes compare plain
            // text such as "?fields=_default_" or a workspace id inside a request.
            var key = $"{request.Method} {request.RequestUri!.Host}{Uri.UnescapeDataString(request.RequestUri.PathAndQuery)}";
            // Locked so requests sent from several threads at once add to the list one at a time.
            lock (Requests) Requests.Add(body is null ? key : key + " " + body);
            var json = route(key, body);
            // A null route answer gives 404 with an empty JSON object body. RequestMessage is set
            // so code reading the response can see which request it answers.
            return new HttpResponseMessage(json is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json"),
                RequestMessage = request,
            };
        }
    }

    /// <summary>
    /// A one-hour bearer token, returned for every token request SignIn sees.
    /// </summary>
    private const string TokenJson = """{"token_type":"Bearer","expires_in":3600,"ext_expires_in":3600,"access_token":"token-1"}""";

    /// <summary>The sign-in service's answers: instance discovery and the client-credentials token.</summary>
    private static string? SignIn(string key) =>
        key.Contains("/discovery/instance") ? """{"tenant_discovery_endpoint":"https://login.microsoftonline.com/tenant-1/v2.0/.well-known/openid-configuration","api-version":"1.1","metadata":[{"preferred_network":"login.microsoftonline.com","preferred_cache":"login.windows.net","aliases":["login.microsoftonline.com","login.windows.net"]}]}"""
        : key.Contains("/oauth2/v2.0/token") ? TokenJson
        : null;

    /// <summary>
    /// The Data Source names the folder under ANALYSIS_SERVICES_ROOT that SsasDatabases fills for
    /// this test.
    /// </summary>
    private static SsasTabularProvider Ssas(string dataSource, SsasTabularSettings settings) =>
        new(new SsasTabularConnectionOptions { DataSource = dataSource }, settings, NullLogger<SsasTabularProvider>.Instance);

    /// <summary>Writes each database as a TMSL file in the stand-in server's folder for the Data Source.</summary>
    private void SsasDatabases(string folder, params string[] names)
    {
        // Points the lookup at this test's folder before any provider runs.
        Environment.SetEnvironmentVariable("ANALYSIS_SERVICES_ROOT", _dir);
        Directory.CreateDirectory(Path.Combine(_dir, folder));
        foreach (var name in names)
        {
            // With $$ the single braces stay JSON and {{name}} interpolates. Each database gets a
            // table "<name>_table" and a data source "<name>_source", which the assertions read
            // back.
            File.WriteAllText(Path.Combine(_dir, folder, name + ".json"), $$"""
                {"name": "{{name}}", "id": "{{name}}", "compatibilityLevel": 1500,
                 "model": {"tables": [{"name": "{{name}}_table"}], "dataSources": [{"name": "{{name}}_source", "connectionString": "Data Source=dw"}]} }
                """);
        }
    }

    [Fact]
    public async Task SsasTabular_scripts_each_database_the_server_lists_less_the_excluded()
    {
        SsasDatabases("ssas-server-a", "Sales", "Finance", "Scratch");
        // Scratch is excluded, so two of the three databases remain.
        var provider = Ssas("ssas-server-a", new SsasTabularSettings { ExcludedDatabases = ["Scratch"] });

        var results = new List<(string Key, JToken Data)>();
        // FetchData yields message type and JSON pairs; collecting them all lets the test check
        // their order.
        await foreach (var result in provider.FetchData()) results.Add(result);

        Assert.All(results, r => Assert.Equal("core_ssas_tabular_api_model", r.Key));
        // Finance comes before Sales though Sales was written first, so results[1] below is Sales.
        Assert.Equal(["Finance", "Sales"], results.Select(r => (string?)r.Data["database"]!["name"]));
        // The Sales result carries the table written by SsasDatabases inside database.model.
        Assert.Equal("Sales_table", (string?)results[1].Data["database"]!["model"]!["tables"]![0]!["name"]);
    }

    [Fact]
    public async Task SsasTabular_refuses_included_and_excluded_databases_together()
    {
        SsasDatabases("ssas-server-c", "Sales");
        var provider = Ssas("ssas-server-c", new SsasTabularSettings { IncludedDatabases = ["Sales"], ExcludedDatabases = ["Other"] });

        // The lambda enumerates FetchData so the settings check inside it runs. ThrowsAsync
        // matches the base Exception type exactly.
        var e = await Assert.ThrowsAsync<Exception>(async () => { await foreach (var _ in provider.FetchData()) { } });
        Assert.Contains("included and excluded", e.Message);
    }

    /// <summary>
    /// A QlikRestConnector whose HttpClient sends every request to the given Served handler.
    /// </summary>
    private static QlikRestConnector Qlik(Served served) =>
        new(NullLoggerFactory.Instance, new QlikConnectionOptions { Host = "203.0.113.20", Token = "key-1" }, QlikProviderSettings.Default,
            null, new EmptyIngestionLogger(), new HttpClient(served));

    [Fact]
    public async Task Qlik_does_not_follow_a_next_page_on_another_host()
    {
        // The first page of spaces points its next link at another host. The connector must stop
        // with PaginationStoppedException rather than fetch it, and no recorded request may name
        // that host.
        var served = new Served((key, _) => key.StartsWith("GET 203.0.113.20/api/v1/spaces")
            ? """{"data":[{"id":"s1","name":"Finance"}],"links":{"next":{"href":"https://198.51.100.7/api/v1/spaces?next=p2"}}}"""
            : null);

        await Assert.ThrowsAsync<PaginationStoppedException>(() => Qlik(served).GetSpaces());
        Assert.DoesNotContain(served.Requests, r => r.Contains("198.51.100.7"));
    }

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false, so disposing a client leaves the shared Served handler and its
        /// Requests usable.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    /// <summary>A Metabase with one database, one collection, one dashboard and two questions; card 7 is verified.</summary>
    private static Served MetabaseServer() => new((key, _) => key switch
    {
        _ when key.StartsWith("GET 203.0.113.30/api/search?verified=true") => """{"data":[{"id":7,"model":"card"}],"total":1}""",
        "GET 203.0.113.30/api/database" => """{"data":[{"id":1,"name":"Warehouse"}]}""",
        "GET 203.0.113.30/api/database/1/metadata" =>
            """{"id":1,"name":"Warehouse","engine":"postgres","tables":[{"id":10,"name":"orders","schema":"public","fields":[{"id":100,"name":"amount","base_type":"type/Decimal"}]}]}""",
        "GET 203.0.113.30/api/collection" => """[{"id":5,"name":"Finance","location":"/","is_personal":null,"archived":null}]""",
        "GET 203.0.113.30/api/dashboard" => """[{"id":3,"name":"Board","collection_id":5}]""",
        "GET 203.0.113.30/api/dashboard/3" => """{"id":3,"name":"Board","collection_id":5,"dashcards":[{"id":30,"card_id":7,"card":{"id":7}}]}""",
        "GET 203.0.113.30/api/card" =>
            """[{"id":7,"name":"Revenue","type":"question","collection_id":5,"database_id":1,"table_id":10},{"id":8,"name":"Draft","type":"question","collection_id":5,"database_id":1}]""",
        _ => "[]",
    });

    /// <summary>
    /// Runs MetabaseProvider over the canned server, writing its files into the test folder, and
    /// maps each message type to its parsed JSON array.
    /// </summary>
    private async Task<Dictionary<string, JArray>> Metabase(MetabaseSettings settings)
    {
        // The Clients factory hands out clients over MetabaseServer. Its unmatched routes return
        // "[]", so endpoints the test does not model read as empty lists rather than 404.
        var provider = new MetabaseProvider(NullLoggerFactory.Instance, new Clients(MetabaseServer()),
            new MetabaseConnectionOptions { Hostname = "http://203.0.113.30", ApiKey = "key-1" }, settings);
        var files = await provider.FetchDataFromApis(_dir);
        return files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));
    }

    [Fact]
    public async Task Metabase_keeps_only_verified_questions_when_asked()
    {
        // OnlyVerifiedQuestions makes the verified search route decide which cards are kept.
        var output = await Metabase(new MetabaseSettings { OnlyVerifiedQuestions = true });

        // Of cards 7 and 8, only 7 comes back from the verified search, so the collection_card
        // output holds one row keyed "collection_card|7".
        Assert.Equal("collection_card|7", output["core_metabase_collection_card"].Single()[0]);
    }

    /// <summary>A DMW site "main" with one client, the given visible SAP objects and no validations yet.</summary>
    private static VisehubProvider Visehub(string sapObjects) => new(NullLoggerFactory.Instance, new Clients(new Served((key, _) => key switch
        {
            "POST 203.0.113.40/cas/token" => """{"access_token":"token-1","expires_in":300}""",
            "GET 203.0.113.40/main/api/reports/sites/" => """[{"id":1,"domain":"main","name":"Main site","system":"S4"}]""",
            "GET 203.0.113.40/main/api/reports/clients/" => """[{"id":9,"name":"Acme"}]""",
            "GET 203.0.113.40/main/api/manager/sap_object_list/" => sapObjects,
            "GET 203.0.113.40/main/api/reports/object_list/sap_object/" => sapObjects,
            "GET 203.0.113.40/main/api/reports/scorecard/" => """{"objects":[],"meta":{"total_count":0}}""",
            "GET 203.0.113.40/main/api/reports/validation_rules/catalog/" => """{"rules":[],"total":0}""",
            "GET 203.0.113.40/main/api/reports/progress/" => """{"x_axis":[1700000000],"y_axis":[{"sap_object":11,"number_invalid_rows":[4]}]}""",
            _ when key.StartsWith("GET 203.0.113.40/main/api/") => "[]",
            _ => null,
        })),
        new VisehubConnectionOptions { Host = "http://203.0.113.40", ApiKey = "refresh-1" }, new VisehubSettings());

    [Fact]
    public async Task Visehub_refuses_an_empty_list_of_visible_sap_objects()
    {
        // An empty list from both SAP object endpoints makes FetchDataFromApis throw
        // VisehubScanException instead of finishing the scan.
        await Assert.ThrowsAsync<VisehubScanException>(() => Visehub("[]").FetchDataFromApis(_dir));
    }

    /// <summary>
    /// Builds one GraphQL connection page: the nodes under data.&lt;connection&gt;, with
    /// hasNextPage and endCursor telling the provider whether, and from where, to ask again.
    /// </summary>
    private static string Page(string connection, string nodes, bool more = false, string? cursor = null) =>
        new JObject
        {
            ["data"] = new JObject
            {
                [connection] = new JObject
                {
                    ["nodes"] = JArray.Parse(nodes),
                    ["pageInfo"] = new JObject { ["hasNextPage"] = more, ["endCursor"] = cursor },
                },
            },
        }.ToString();

    [Fact]
    public async Task Tableau_signs_in_reads_rest_and_graphql_pages_and_writes_processed_entities()
    {
        // Closing pageInfo for nested connections; the $$$ raw strings need {{{noMore}}} to splice
        // it in while keeping JSON braces literal.
        var noMore = """{"hasNextPage":false}""";
        // REST calls are routed by key, GraphQL posts by the query name in the body. The users arm
        // with "Cursor":"u-2" must stay before the plain users arm, since both match the second
        // users request.
        var served = new Served((key, body) => key switch
        {
            "POST 203.0.113.50/api/3.8/auth/signin" => """{"credentials":{"site":{"id":"site-1"},"token":"tok-1","user":{"id":"user-1"}}}""",
            "GET 203.0.113.50/api/3.7/sites/site-1/projects?fields=_default_" =>
                """{"pagination":{"pageNumber":"1","pageSize":"100","totalAvailable":"2"},"projects":{"project":[{"id":"p1","name":"Finance"},{"id":"p2","name":"Scratch"}]}}""",
            "GET 203.0.113.50/api/3.7/sites/site-1/workbooks?fields=_default_" =>
                """{"pagination":{"pageNumber":"1","pageSize":"100","totalAvailable":"2"},"workbooks":{"workbook":[{"id":"wb1","name":"Sales","size":"3","project":{"id":"p1"}},{"id":"wb2","name":"Tmp","size":"1","project":{"id":"p2"}}]}}""",
            "GET 203.0.113.50/api/3.7/sites/site-1/datasources?fields=_default_" => """{"datasources":{"datasource":[]}}""",
            "POST 203.0.113.50/api/metadata/graphql" => body switch
            {
                _ when body!.Contains("query users(") && body.Contains("\"Cursor\":\"u-2\"") =>
                    Page("tableauUsersConnection", """[{"id":"u2","luid":"ul2","email":"b@example.org"}]"""),
                _ when body.Contains("query users(") =>
                    Page("tableauUsersConnection", """[{"id":"u1","luid":"ul1","email":"a@example.org"}]""", more: true, cursor: "u-2"),
                _ when body.Contains("query databases(") =>
                    Page("databasesConnection", """[{"id":"db1","luid":"dbl1","name":"warehouse","connectionType":"postgres"}]"""),
                _ when body.Contains("query tables(") => Page("tablesConnection",
                    $$$"""[{"__typename":"DatabaseTable","id":"t1","name":"orders","luid":"tl1","schema":"public","database":{"id":"db1"},"columnsConnection":{"nodes":[{"id":"c1","name":"amount","table":{"id":"t1"}}],"pageInfo":{{{noMore}}}}}]"""),
                _ when body.Contains("query datasources(") => Page("datasourcesConnection",
                    $$$"""[{"id":"ds1","name":"Orders","workbook":{"luid":"wb1"},"fieldsConnection":{"nodes":[{"__typename":"ColumnField","id":"f1","name":"Amount","datasource":{"id":"ds1","workbook":{"luid":"wb1"}},"upstreamColumnsConnection":{"nodes":[{"id":"c1"}]}}],"pageInfo":{{{noMore}}}}}]"""),
                _ when body.Contains("query dashboards(") => Page("dashboardsConnection",
                    """[{"id":"d1","luid":"dl1","name":"Overview","workbook":{"luid":"wb1"},"sheets":[{"id":"s1"}]}]"""),
                _ when body.Contains("query worksheets(") => Page("sheetsConnection",
                    $$$"""[{"id":"s1","luid":"sl1","name":"Trend","workbook":{"luid":"wb1"},"sheetFieldInstancesConnection":{"nodes":[{"id":"f1"}],"pageInfo":{{{noMore}}}}}]"""),
                _ => null,
            },
            _ => null,
        });
        // IgnoredProjects "Scr*" drops project Scratch, and with it workbook wb2, which belongs to
        // that project.
        var provider = new TableauProvider(NullLoggerFactory.Instance,
            new TableauConnectionOptions { Host = "http://203.0.113.50", SiteName = "acme", TokenName = "pat", TokenSecret = "secret" },
            new TableauProviderSettings { IgnoredProjects = ["Scr*"] }, new EmptyIngestionLogger(), new ProxyClients(served));

        var files = await provider.FetchDataFromApis(_dir);
        // Each written file holds a JSON array of rows, keyed here by its message type.
        var output = files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));

        // u1 comes from the first users page and u2 from the page fetched with cursor u-2, so both
        // pages were read.
        Assert.Equal(["u.u1", "u.u2"], output["user"].Select(r => (string?)r[0]));
        // Only wb1, in project Finance, survives the project filter.
        Assert.Equal("wb.wb1", output["core_tableau_workbook"].Single()[0]);
        Assert.Equal("ws.s1", output["core_tableau_worksheet"].Single()[0]);
        Assert.Equal("d.d1", output["core_tableau_dashboard"].Single()[0]);
        // At least one row names the table orders, which the test data reaches from field f1
        // through upstream column c1.
        Assert.Contains(output["core_tableau_embedded_datasource_table_datafield"], r => r.ToString().Contains("orders"));
        // The test asserts only that some relation is written, not which.
        Assert.NotEmpty(output["core_tableau_relations"]);
    }

    private sealed class ProxyClients(HttpMessageHandler handler) : IProxyHttpClientFactory
    {
        /// <summary>
        /// Proxy protocol, host and port are ignored; every client and handler leads to the Served
        /// handler.
        /// </summary>
        public HttpClient GetClient(string proxyHost, string proxyPort) => new(handler, false);

        public HttpClient GetClient(string proxyProtocol, string proxyHost, string proxyPort, bool? bypassOnLocal = false) => new(handler, false);

        public HttpMessageHandler GetHandler(string proxyHost, string proxyPort) => handler;
    }

    /// <summary>
    /// Fixed ids let routes and assertions name the two workspaces and the report.
    /// </summary>
    private const string SalesId = "11111111-0000-0000-0000-000000000001";
    private const string ArchiveId = "11111111-0000-0000-0000-000000000002";
    private const string ReportId = "22222222-0000-0000-0000-000000000001";

    /// <summary>The Power BI admin API with two workspaces, Sales (one report, one dataset) and Archive.</summary>
    private static string? PowerBiAdmin(string key) => key switch
    {
        _ when key.StartsWith("GET api.powerbi.com/v1.0/myorg/admin/groups?") =>
            $$$"""{"value":[{"id":"{{{SalesId}}}","name":"Sales","type":"Workspace","state":"Active","isOnDedicatedCapacity":true,"reports":[{"id":"{{{ReportId}}}","name":"Revenue","datasetId":"ds1"}],"dashboards":[],"datasets":[{"id":"ds1","name":"Orders"}],"dataflows":[],"workbooks":[]},{"id":"{{{ArchiveId}}}","name":"Archive","type":"Workspace","state":"Active","isOnDedicatedCapacity":false,"reports":[],"dashboards":[],"datasets":[],"dataflows":[],"workbooks":[]}]}""",
        _ when key == $"GET api.powerbi.com/v1.0/myorg/admin/reports/{ReportId}/pages" => """{"value":[{"name":"ReportSection","displayName":"Overview"}]}""",
        "GET api.powerbi.com/v1.0/myorg/admin/datasets/ds1/refreshSchedule" => """{"days":["Monday"],"enabled":true}""",
        "GET api.powerbi.com/v1.0/myorg/admin/workspaces/modified" => $$"""[{"id":"{{SalesId}}"},{"id":"{{ArchiveId}}"}]""",
        _ when key.StartsWith("POST api.powerbi.com/v1.0/myorg/admin/workspaces/getInfo") => """{"id":"scan-1","status":"NotStarted"}""",
        "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanStatus/scan-1" => """{"id":"scan-1","status":"Succeeded"}""",
        "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanResult/scan-1" =>
            $$"""{"workspaces":[{"id":"{{SalesId}}","name":"Sales","reports":[{"id":"{{ReportId}}","name":"Revenue"}],"datasets":[{"id":"ds1","name":"Orders","tables":[{"name":"orders"}]}]}]}""",
        _ when key.StartsWith("GET api.powerbi.com/v1.0/myorg/admin/apps?") => """{"value":[{"id":"33333333-0000-0000-0000-000000000001","name":"Sales App"}]}""",
        "GET api.powerbi.com/v1.0/myorg/admin/apps/33333333-0000-0000-0000-000000000001/users" => """{"value":[]}""",
        "GET api.powerbi.com/v1.0/myorg/admin/gateways" => """{"value":[]}""",
        _ => null,
    };

    [Fact]
    public async Task PowerBi_scan_result_joins_groups_scanner_apps_gateways_and_the_analytic_server_models_for_the_filtered_workspaces()
    {
        // Model files for dataset ds1 go in the folder this test expects for workspace Sales. The
        // assertions below find its table and data source merged into the dataset.
        SsasDatabases("powerbi___api.powerbi.com_v1.0_myorg_Sales", "ds1");
        // Sign-in answers first, then the admin API; a request neither knows gets 404.
        var served = new Served((key, _) => SignIn(key) ?? PowerBiAdmin(key));
        // WorkspaceFilterExpression "Sal%" keeps Sales and drops Archive; UsePowerBiAnalyticServer
        // brings the model files into the scan.
        var provider = new PowerBiApiProvider(NullLogger<PowerBiApiProvider>.Instance, new EmptyIngestionLogger(), new ProxyClients(served),
            new PowerBiAnalyticServerProvider(NullLogger<PowerBiAnalyticServerProvider>.Instance, new DecompressionLimits()),
            new PowerBiProviderConnectionOptions { ClientId = "client-1", ClientSecret = "secret-1", TenantId = "tenant-1", ProxyHost = "proxy.test", ProxyPort = "3128" },
            new PowerBiSettings { WorkspaceFilterExpression = "Sal%", UsePowerBiAnalyticServer = true }, new TimeService());

        var results = new List<(string Key, JToken Data)>();
        await foreach (var result in provider.FetchData()) results.Add(result);

        // The whole scan arrives as one result: groups, scanner output, report pages and apps
        // joined into one document.
        var (type, scan) = Assert.Single(results);
        Assert.Equal("core_power_bi_scan_result", type);
        var workspace = Assert.Single(scan["workspaces"]!);
        Assert.Equal("Sales", (string?)workspace["name"]);
        // "Overview" comes only from the per-report pages route, so the pages of report ReportId
        // were fetched.
        Assert.Equal("Overview", (string?)workspace["reports"]![0]!["pages"]![0]!["displayName"]);
        Assert.Contains("orders", workspace["datasets"]!.ToString());
        // ds1_table and ds1_source come only from the model file, not from any HTTP answer.
        Assert.Equal("ds1_table", (string?)workspace["datasets"]![0]!["model"]!["tables"]![0]!["name"]);
        Assert.Equal("ds1_source", (string?)workspace["datasets"]![0]!["model"]!["dataSources"]![0]!["name"]);
        // The app comes from the apps listing, whose users route answers an empty list.
        Assert.Equal("Sales App", (string?)scan["applications"]![0]!["name"]);
        // Only the workspace the name filter keeps is sent to the scanner.
        Assert.Contains(served.Requests, r => r.Contains("getInfo") && r.Contains(SalesId));
        Assert.DoesNotContain(served.Requests, r => r.Contains("getInfo") && r.Contains(ArchiveId));
    }

    [Fact]
    public async Task Fabric_scan_lists_items_and_workspaces_and_reads_the_content_and_definitions_of_accessible_ones()
    {
        var fabric = "api.fabric.microsoft.com/v1";
        // The remaining routes are tried after sign-in and the admin routes. The admin listing
        // names both workspaces, while the caller's own /workspaces lists only Sales.
        var served = new Served((key, _) => SignIn(key) ?? PowerBiAdmin(key) ?? (key switch
        {
            _ when key == $"GET {fabric}/admin/items" => $$"""{"itemEntities":[{"id":"it1","type":"Notebook","name":"Load","workspaceId":"{{SalesId}}"}]}""",
            _ when key == $"GET {fabric}/admin/workspaces" =>
                $$"""{"workspaces":[{"id":"{{SalesId}}","name":"Sales","type":"Workspace"},{"id":"{{ArchiveId}}","name":"Archive","type":"Workspace"}]}""",
            _ when key == $"GET {fabric}/workspaces" => $$"""{"value":[{"id":"{{SalesId}}"}]}""",
            _ when key == $"GET {fabric}/workspaces/{SalesId}/folders" => """{"value":[]}""",
            _ when key == $"GET {fabric}/workspaces/{SalesId}/items" => """{"value":[{"id":"it1","type":"Notebook","displayName":"Load"}]}""",
            _ when key == $"GET {fabric}/workspaces/{SalesId}/notebooks" => """{"value":[{"id":"it1","displayName":"Load"}]}""",
            _ when key == $"POST {fabric}/workspaces/{SalesId}/items/it1/getDefinition" =>
                """{"definition":{"parts":[{"path":"notebook-content.py","payload":"cHJpbnQoMSk=","payloadType":"InlineBase64"}]}}""",
            _ => null,
        }));
        var provider = new MicrosoftFabricProvider(NullLogger<MicrosoftFabricProvider>.Instance, new EmptyIngestionLogger(), new ProxyClients(served),
            new MicrosoftFabricAnalyticServerProvider(NullLogger<MicrosoftFabricAnalyticServerProvider>.Instance, new DecompressionLimits()),
            new MicrosoftFabricConnectionOptions { ClientId = "client-1", ClientSecret = "secret-1", TenantId = "tenant-1" },
            new MicrosoftFabricSettings(), new TimeService());

        var results = new List<(string Type, JToken Result)>();
        await foreach (var result in provider.FetchProviderSpecific()) results.Add(result);

        // The result types and their order are checked as a whole.
        Assert.Equal(
            ["core_microsoft_fabric_scan_result", "core_microsoft_fabric_api_items", "core_microsoft_fabric_api_workspaces", "core_microsoft_fabric_api_workspace_content",
                "workspace-0", "workspace-1"],
            results.Select(r => r.Type));
        // Both workspaces from the admin listing appear, Archive included, though only Sales has
        // its content read.
        Assert.Equal(2, results[2].Result.Count());
        // Only the workspace the service principal can open has its content read.
        var content = results[3].Result;
        Assert.Equal(SalesId, (string?)content["id"]);
        // The content's notebooks come from the notebooks route, and its items carry the
        // definition fetched by getDefinition.
        Assert.Equal("Load", (string?)content["notebooks"]![0]!["displayName"]);
        Assert.Contains("print(1)", content["items"]![0]!["definition"]!.ToString());
    }

    [Fact]
    public async Task Fabric_listing_stops_when_the_server_sends_the_same_continuation_again()
    {
        // Every page repeats the same continuation token, so paging would never end on its own.
        var served = new Served((key, _) => key.StartsWith("GET api.fabric.microsoft.com/v1/workspaces")
            ? """{"value":[{"id":"w1"}],"continuationToken":"same"}"""
            : null);
        var log = new ProviderIngestionLog(new EmptyIngestionLogger(), NullLogger.Instance, "Microsoft Fabric");

        await Assert.ThrowsAsync<PaginationStoppedException>(() => MicrosoftFabricApiHelper.FetchArrayAsync(
            new HttpClient(served), "https://api.fabric.microsoft.com/v1/workspaces", ["value"], NullLogger.Instance, log));
        // Two requests: the first page and the one that returned the repeated token; there is no
        // third.
        Assert.Equal(2, served.Requests.Count);
    }

    [Fact]
    public async Task PowerBi_refuses_included_workspaces_together_with_another_name_filter()
    {
        // Every route answers 404, so any request sent would show in Requests.
        var served = new Served((_, _) => null);
        var provider = new PowerBiApiProvider(NullLogger<PowerBiApiProvider>.Instance, new EmptyIngestionLogger(), new ProxyClients(served),
            new PowerBiAnalyticServerProvider(NullLogger<PowerBiAnalyticServerProvider>.Instance, new DecompressionLimits()),
            new PowerBiProviderConnectionOptions(), new PowerBiSettings { IncludedWorkspaces = ["Sales"], WorkspaceFilterExpression = "S%" }, new TimeService());

        // IncludedWorkspaces together with a WorkspaceFilterExpression is refused with
        // ArgumentException before any sign-in or API request, as the empty Requests shows.
        await Assert.ThrowsAsync<ArgumentException>(async () => { await foreach (var _ in provider.FetchData()) { } });
        Assert.Empty(served.Requests);
    }
}
