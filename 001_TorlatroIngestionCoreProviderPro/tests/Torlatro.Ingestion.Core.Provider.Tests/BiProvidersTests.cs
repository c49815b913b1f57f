using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw;
using Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;
using Torlatro.Ingestion.Core.Provider.Providers.Visehub;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class BiProvidersTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bi-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Answers requests in the test process: the route gets "METHOD host/path?query" and the body,
    /// and returns the JSON to send (null answers 404).
    /// </summary>
    private sealed class Served(Func<string, string?, string?> route) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            var key = $"{request.Method} {request.RequestUri!.Host}{Uri.UnescapeDataString(request.RequestUri.PathAndQuery)}";
            lock (Requests) Requests.Add(key);
            var json = route(key, body);
            return new HttpResponseMessage(json is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json"),
                RequestMessage = request,
            };
        }
    }

    private const string TokenJson = """{"token_type":"Bearer","expires_in":3600,"ext_expires_in":3600,"access_token":"token-1"}""";

    /// <summary>The sign-in service's answers: instance discovery and the client-credentials token.</summary>
    private static string? SignIn(string key) =>
        key.Contains("/discovery/instance") ? """{"tenant_discovery_endpoint":"https://login.microsoftonline.com/tenant-1/v2.0/.well-known/openid-configuration","api-version":"1.1","metadata":[{"preferred_network":"login.microsoftonline.com","preferred_cache":"login.windows.net","aliases":["login.microsoftonline.com","login.windows.net"]}]}"""
        : key.Contains("/oauth2/v2.0/token") ? TokenJson
        : null;

    private static void Table(string dir, string name, string[] fields, params string[][] rows) =>
        File.WriteAllText(Path.Combine(dir, name + ".json"), new JObject
        {
            ["fields"] = new JArray(fields.Select(f => new JObject { ["name"] = f, ["length"] = 30 })),
            ["rows"] = new JArray(rows.Select(r => new JArray(r.Cast<object>().ToArray()))),
        }.ToString());

    private const string EmptyTables =
        "RSDCUBE INFOCUBE CUBETYPE INFOAREA OBJVERS;RSDODSO ODSOBJECT INFOAREA OBJVERS;RSDIOBJ IOBJNM IOBJTP OBJVERS;" +
        "RSDCUBEIOBJ INFOCUBE IOBJNM OBJVERS;RSDODSOIOBJ ODSOBJECT IOBJNM OBJVERS;RSDS DATASOURCE LOGSYS OBJVERS;" +
        "RSTRAN TRANID SOURCETYPE SOURCENAME TARGETTYPE TARGETNAME OBJVERS;RSBKDTP DTP SRCTLOGO SRC TGTTLOGO TGT UPDMODE OBJVERS;" +
        "RSRREPDIR COMPID COMPUID INFOCUBE COMPTYPE OBJVERS";

    [Fact]
    public async Task SapBw_fixture_mode_writes_the_objects_of_the_fixture_tables()
    {
        var fixtures = Directory.CreateDirectory(Path.Combine(_dir, "fixtures")).FullName;
        Table(fixtures, "RSDAREA", ["INFOAREA", "INFOAREA_P", "OBJVERS"], ["ZSALES", "", "A"], ["ZSUB", "ZSALES", "A"], ["ZOLD", "", "M"]);
        Table(fixtures, "RSDAREAT", ["INFOAREA", "TXTLG", "LANGU", "OBJVERS"], ["ZSALES", "Sales", "E", "A"]);
        // The other directory tables the scan reads, empty: a classic BW system (no RSOADSO)
        // with nothing else defined.
        foreach (var table in EmptyTables.Split(';'))
        {
            var parts = table.Split(' ');
            Table(fixtures, parts[0], parts[1..]);
        }
        var provider = new SapBwProvider(NullLoggerFactory.Instance, new SapBwConnectionOptions { Mode = "fixture", FixturePath = fixtures }, SapBwSettings.Default);

        await provider.TestConnection(CancellationToken.None);
        var files = await provider.FetchDataFromApis(Path.Combine(_dir, "work"));

        var areas = JArray.Parse(File.ReadAllText(files.Single(f => f.MessageType == "core_sap_bw_infoarea").FilePath));
        Assert.Equal(2, areas.Count);
        Assert.Contains(areas, a => (string?)a[0] == "ZSUB|#|ia" && (string?)a[1] == "ZSALES|#|ia");
        Assert.Contains(areas, a => (string?)a[0] == "ZSALES|#|ia" && a.ToString().Contains("Sales"));
    }

    private static SsasTabularProvider Ssas(string dataSource, SsasTabularSettings settings) =>
        new(new SsasTabularConnectionOptions { DataSource = dataSource }, settings, NullLogger<SsasTabularProvider>.Instance);

    private static void SsasDatabases(string dataSource, params string[] names)
    {
        var server = new Microsoft.AnalysisServices.Tabular.Server();
        server.Connect($"Data Source={dataSource}");
        foreach (var name in names)
        {
            server.Databases.Add(new Microsoft.AnalysisServices.Tabular.Database { Name = name });
        }
    }

    [Fact]
    public async Task SsasTabular_scripts_each_database_the_server_lists_less_the_excluded()
    {
        SsasDatabases("ssas-server-a", "Sales", "Finance", "Scratch");
        var provider = Ssas("ssas-server-a", new SsasTabularSettings { ExcludedDatabases = ["Scratch"] });

        var results = new List<(string Key, JToken Data)>();
        await foreach (var result in provider.FetchData()) results.Add(result);

        Assert.All(results, r => Assert.Equal("core_ssas_tabular_api_model", r.Key));
        Assert.Equal(["Sales", "Finance"], results.Select(r => (string?)r.Data["database"]!["name"]));
    }

    [Fact]
    public async Task SsasTabular_database_mode_skips_an_included_database_the_server_lacks()
    {
        SsasDatabases("ssas-server-b", "Sales");
        var provider = Ssas("ssas-server-b", new SsasTabularSettings { PermissionLevel = "database", IncludedDatabases = ["Missing", "Sales"] });

        var results = new List<(string Key, JToken Data)>();
        await foreach (var result in provider.FetchData()) results.Add(result);

        Assert.Equal("Sales", (string?)Assert.Single(results).Data["database"]!["name"]);
    }

    [Fact]
    public async Task SsasTabular_refuses_included_and_excluded_databases_together()
    {
        SsasDatabases("ssas-server-c", "Sales");
        var provider = Ssas("ssas-server-c", new SsasTabularSettings { IncludedDatabases = ["Sales"], ExcludedDatabases = ["Other"] });

        await Assert.ThrowsAsync<Exception>(async () => { await foreach (var _ in provider.FetchData()) { } });
    }

    private sealed class EntraClients(HttpMessageHandler handler) : IEntraHttpClientFactory
    {
        public HttpClient Create(MicrosoftEntraConnectionOptions options) => new(handler, false);
    }

    [Fact]
    public async Task Entra_emits_memberships_groups_users_applications_and_service_principals()
    {
        var served = new Served((key, _) => SignIn(key) ?? (key switch
        {
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/members/graph.servicePrincipal") =>
                """{"value":[{"id":"sp1","displayName":"Robot","appId":"app-1"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/members") =>
                """{"value":[{"@odata.type":"#microsoft.graph.user","id":"u1","displayName":"Ann"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/appRoleAssignments") =>
                """{"value":[{"id":"ra1","resourceId":"22222222-2222-2222-2222-222222222222","appRoleId":"00000000-0000-0000-0000-000000000000"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/servicePrincipals/22222222-2222-2222-2222-222222222222") =>
                """{"id":"22222222-2222-2222-2222-222222222222","displayName":"Reporting","appId":"app-2","accountEnabled":true}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g2/") => """{"value":[]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups?$skiptoken=p2") => """{"value":[{"id":"g2","displayName":"Builders"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups") =>
                """{"value":[{"id":"g1","displayName":"Analysts"}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/groups?$skiptoken=p2"}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/users") => """{"value":[{"id":"u1","displayName":"Ann"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/applications") => """{"value":[{"id":"a1","displayName":"App"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/servicePrincipals") => """{"value":[{"id":"sp1","displayName":"Robot"}]}""",
            _ => null,
        }));
        using var provider = new MicrosoftEntraProvider(
            new MicrosoftEntraConnectionOptions { TenantId = "tenant-1", ClientId = "client-1", ClientSecret = "secret-1" },
            new MicrosoftEntraSettings(), NullLogger<MicrosoftEntraProvider>.Instance, new EntraClients(served));

        var results = new List<(string Key, JToken Data)>();
        await foreach (var result in provider.FetchProviderSpecific()) results.Add(result);

        Assert.Equal(
            ["core_microsoft_entra_membership_api", "core_microsoft_entra_group_api", "core_microsoft_entra_user_api",
             "core_microsoft_entra_application_api", "core_microsoft_entra_service_principal_api"],
            results.Select(r => r.Key));
        // Both pages of groups are read; the first group's members and assigned application come along.
        Assert.Equal(2, results[1].Data.Count());
        var membership = results[0].Data.ToString();
        Assert.Contains("u1", membership);
        Assert.Contains("app-1", membership);
        Assert.Contains("Reporting", membership);
    }

    private static QlikRestConnector Qlik(Served served) =>
        new(NullLoggerFactory.Instance, new QlikConnectionOptions { Host = "203.0.113.20", Token = "key-1" }, QlikProviderSettings.Default,
            null, new EmptyIngestionLogger(), new HttpClient(served));

    [Fact]
    public async Task Qlik_lists_spaces_over_every_page()
    {
        var served = new Served((key, _) => key switch
        {
            "GET 203.0.113.20/api/v1/spaces?" => """{"data":[{"id":"s1","name":"Finance"}],"links":{"next":{"href":"/api/v1/spaces?next=p2"}}}""",
            "GET 203.0.113.20/api/v1/spaces?next=p2" => """{"data":[{"id":"s2","name":"Sales"}],"links":{}}""",
            _ => null,
        });

        var spaces = await Qlik(served).GetSpaces();

        Assert.Equal(["Finance", "Sales"], spaces.Select(x => x.Name));
    }

    [Fact]
    public async Task Qlik_does_not_follow_a_next_page_on_another_host()
    {
        var served = new Served((key, _) => key.StartsWith("GET 203.0.113.20/api/v1/spaces")
            ? """{"data":[{"id":"s1","name":"Finance"}],"links":{"next":{"href":"https://198.51.100.7/api/v1/spaces?next=p2"}}}"""
            : null);

        await Assert.ThrowsAsync<PaginationStoppedException>(() => Qlik(served).GetSpaces());
        Assert.DoesNotContain(served.Requests, r => r.Contains("198.51.100.7"));
    }

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    /// <summary>A Metabase with one database, one collection, one dashboard and two questions; card 7 is verified.</summary>
    private static Served MetabaseServer() => new((key, _) => key switch
    {
        _ when key.StartsWith("GET 203.0.113.30/api/search?verified=true") => """{"data":[{"id":7,"model":"card"}],"total":1}""",
        "GET 203.0.113.30/api/database" => """{"data":[{"id":1,"name":"Warehouse"}]}""",
        "GET 203.0.113.30/api/database/1/metadata" =>
            """{"id":1,"name":"Warehouse","engine":"postgres","tables":[{"id":10,"name":"orders","schema":"public","fields":[{"id":100,"name":"amount","base_type":"type/Decimal"}]}]}""",
        "GET 203.0.113.30/api/collection" => """[{"id":5,"name":"Finance","location":"/"}]""",
        "GET 203.0.113.30/api/dashboard" => """[{"id":3,"name":"Board","collection_id":5}]""",
        "GET 203.0.113.30/api/dashboard/3" => """{"id":3,"name":"Board","collection_id":5,"dashcards":[{"id":30,"card_id":7,"card":{"id":7}}]}""",
        "GET 203.0.113.30/api/card" =>
            """[{"id":7,"name":"Revenue","type":"question","collection_id":5,"database_id":1,"table_id":10},{"id":8,"name":"Draft","type":"question","collection_id":5,"database_id":1}]""",
        _ => "[]",
    });

    private async Task<Dictionary<string, JArray>> Metabase(MetabaseSettings settings)
    {
        var provider = new MetabaseProvider(NullLoggerFactory.Instance, new Clients(MetabaseServer()),
            new MetabaseConnectionOptions { Hostname = "http://203.0.113.30", ApiKey = "key-1" }, settings);
        var files = await provider.FetchDataFromApis(_dir);
        return files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));
    }

    [Fact]
    public async Task Metabase_writes_the_catalogue_it_is_served()
    {
        var output = await Metabase(MetabaseSettings.Default);

        Assert.Equal("database|1", output["core_metabase_database"].Single()[0]);
        Assert.Equal("table|10", output["core_metabase_table"].Single()[0]);
        Assert.Equal("field|100", output["core_metabase_field"].Single()[0]);
        Assert.Equal("dashboard|3", output["core_metabase_dashboard"].Single()[0]);
        Assert.Equal(["collection_card|7", "collection_card|8"], output["core_metabase_collection_card"].Select(r => (string?)r[0]));
        Assert.Contains(output["core_metabase_relation"], r => (string?)r[0] == "collection_card|7" && (string?)r[2] == "table|10");
    }

    [Fact]
    public async Task Metabase_keeps_only_verified_questions_when_asked()
    {
        var output = await Metabase(new MetabaseSettings { OnlyVerifiedQuestions = true });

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
    public async Task Visehub_writes_the_site_and_its_sap_objects()
    {
        var files = await Visehub("""[{"id":11,"name":"Material"},{"id":12,"name":"Customer"}]""").FetchDataFromApis(_dir);
        var output = files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));

        Assert.Equal("site:main", output["core_visehub_dmw_site"].Single()[0]);
        var objects = output["core_visehub_dmw_sap_object"];
        Assert.Equal(["sapobj:main|11", "sapobj:main|12"], objects.Select(r => (string?)r[0]));
        // The invalid-row trend of the progress report lands on its SAP object.
        Assert.Contains("2023-11-14", objects[0].ToString());
    }

    [Fact]
    public async Task Visehub_refuses_an_empty_list_of_visible_sap_objects()
    {
        await Assert.ThrowsAsync<VisehubScanException>(() => Visehub("[]").FetchDataFromApis(_dir));
    }
}
