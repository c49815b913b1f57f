using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw;
using Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class BiProvidersTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bi-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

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
}
