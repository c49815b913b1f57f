/*
 * Drives BelnoNex ingest runs end to end against a small ';'-separated CSV file, and checks the
 * zip archives, exit codes and console output they leave. A run happens either in-process, through
 * the host that IngestCommand.CreateHostBuilder returns, or as a child `dotnet BelnoNex.dll`
 * process. Harness gives each test its own temp folder and writes the orders file and a JSON
 * config into it. It then finds results under the working folder by provider key and data source
 * uuid. Rows reads the gzip-compressed JSON entries of an archive back into string arrays so tests
 * can compare them.
 */
using System.Diagnostics;
using System.IO.Compression;
using BelnoNex.Commands;
using BelnoNex.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelnoNex.Tests;

// The program's runs share Environment.ExitCode and the Serilog pipeline, so they run one at a time.
[CollectionDefinition("program", DisableParallelization = true)]
public sealed class ProgramCollection;

internal static class Harness
{
    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call returns a folder that
        // no other test or run uses.
        var folder = Path.Combine(Path.GetTempPath(), "belnonex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A ';'-separated csv file with a header, in <c>folder/data/orders.csv</c>.</summary>
    public static string WriteOrders(string folder, params string[] rows)
    {
        var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        // The header row is always written first, so with no rows the file holds only "id;name".
        // The method returns the data folder, not the file, because the config's FolderPath names
        // a folder.
        File.WriteAllLines(Path.Combine(data, "orders.csv"), ["id;name", .. rows]);
        return data;
    }

    /// <summary>
    /// WorkingFolder is folder/work, which DataSourceFolder and Zips depend on. Format "diff" and
    /// the Query template "{id}, {name}" go to the program unchanged. The upgrade test passes
    /// extractOnly false and adds its own IngestionCloud section.
    /// </summary>
    public static JObject CsvConfig(string folder, Guid uuid, string dataFolder, bool extractOnly = true) => JObject.FromObject(new
    {
        General = new { WorkingFolder = Path.Combine(folder, "work"), ExtractOnly = extractOnly },
        DataSource = new
        {
            ProviderKey = "core_csv",
            Uuid = uuid,
            Connection = new { FolderPath = dataFolder },
            Settings = new { HasHeader = true },
            Format = "diff"
        },
        MessageTypes = new[] { new { Key = "orders", Query = "{id}, {name}" } }
    });

    public static string Write(string folder, JObject config)
    {
        // Each call picks a new file name, so several configs can sit in one folder.
        var path = Path.Combine(folder, "config-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, config.ToString());
        return path;
    }

    /// <summary>An ingest run through the program's own host; returns the exit code it set.</summary>
    public static async Task<int> Ingest(string config)
    {
        // The exit code is process-wide and an earlier run may have left it non-zero. It is reset
        // before the host runs and read after RunAsync returns.
        Environment.ExitCode = 0;
        using var host = Build(config);
        await host.RunAsync();
        return Environment.ExitCode;
    }

    public static IHost Build(string config, Action<IServiceCollection>? services = null)
    {
        var builder = IngestCommand.CreateHostBuilder(
            new IngestOptions { DataSourceConfigurationPath = config },
            new LogFormatSetting(LogFormatSetting.Text, "default"),
            AppContext.BaseDirectory);
        if (services is not null)
        {
            // This runs after any ConfigureServices callbacks already on the builder, so a test
            // can add registrations or override earlier ones.
            builder.ConfigureServices((_, s) => services(s));
        }

        return builder.Build();
    }

    /// <summary>The program as a user starts it: <c>dotnet BelnoNex.dll args</c>.</summary>
    public static (int ExitCode, string Output) Run(params string[] args) => RunFrom(AppContext.BaseDirectory, args);

    /// <summary>The program as a user starts it from an install folder, with the temp folder given.</summary>
    public static (int ExitCode, string Output) RunFrom(string install, string[] args, string? temp = null)
    {
        // Both streams are redirected. The returned output is stdout followed by stderr, not
        // interleaved in time.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        if (temp is not null)
        {
            // On Unix-like systems Path.GetTempPath reads TMPDIR, so the test can inspect what the
            // program leaves in its temp folder.
            start.Environment["TMPDIR"] = temp;
        }

        start.ArgumentList.Add(Path.Combine(install, "BelnoNex.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before WaitForExit. Reading them one after the
        // other could block once the unread pipe's buffer fills.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>
    /// Example: key core_csv with a given uuid resolves to
    /// work/Provider#core_csv#DataSource#&lt;uuid&gt; under the test folder.
    /// </summary>
    public static string DataSourceFolder(string folder, string providerKey, Guid uuid) =>
        Path.Combine(folder, "work", $"Provider#{providerKey}#DataSource#{uuid}");

    /// <summary>
    /// The paths are sorted so that the order does not depend on the file system's enumeration
    /// order.
    /// </summary>
    public static string[] Zips(string folder, string providerKey, Guid uuid) =>
        Directory.GetFiles(DataSourceFolder(folder, providerKey, uuid), "*.zip").Order().ToArray();

    /// <summary>The rows of every archive entry whose name contains <paramref name="part"/>.</summary>
    public static List<string[]> Rows(string zip, string part)
    {
        using var archive = ZipFile.OpenRead(zip);
        var rows = new List<string[]>();
        // Entries are matched on name containment, so part "#added" collects every entry with that
        // text anywhere in its name.
        foreach (var entry in archive.Entries.Where(e => e.Name.Contains(part)))
        {
            // Each matching entry is gzip data inside the zip and holds a JSON array of rows.
            // Every value is cast to string, so numbers come back as text.
            using var reader = new StreamReader(new GZipStream(entry.Open(), CompressionMode.Decompress));
            var text = reader.ReadToEnd();
            rows.AddRange(JArray.Parse(text).Select(r => r.Select(v => (string)v!).ToArray()));
        }

        return rows;
    }
}

[Collection("program")]
public sealed class IngestTests
{
    [Fact]
    public async Task ExtractOnlyCsvIngestWritesTheArchiveWithDataMetadataAndRunLog()
    {
        var folder = Harness.NewFolder();
        var data = Harness.WriteOrders(folder, "1;alpha", "2;beta");
        var variable = "BELNONEX_TEST_" + Guid.NewGuid().ToString("N");
        // The config names the data folder only as ${NAME}, so the run succeeds only if the
        // program expands environment variables in FolderPath. The random suffix keeps the name
        // from clashing with any existing variable.
        Environment.SetEnvironmentVariable(variable, data);
        var uuid = Guid.NewGuid();
        var config = Harness.CsvConfig(folder, uuid, "${" + variable + "}");

        Assert.Equal(0, await Harness.Ingest(Harness.Write(folder, config)));

        // Exactly one archive must exist for this data source after a single run.
        var zip = Assert.Single(Harness.Zips(folder, "core_csv", uuid));
        using (var archive = ZipFile.OpenRead(zip))
        {
            var names = archive.Entries.Select(e => e.Name).ToList();
            Assert.Contains("_metadata.json", names);
            Assert.Contains(names, n => n.StartsWith("Ingestion#") && n.EndsWith(".log"));
            using var metadata = new StreamReader(archive.GetEntry("_metadata.json")!.Open());
            var json = JObject.Parse(metadata.ReadToEnd());
            Assert.Equal("orders", (string?)json["Queries"]![0]!["MessageType"]);
            // The metadata keeps Connection as an empty object, so the folder path is not written
            // into the archive.
            Assert.Empty((JObject)json["DataSource"]!["Connection"]!);
        }

        // Both CSV rows appear, in file order, in the entries whose names contain "#added".
        Assert.Equal([["1", "alpha"], ["2", "beta"]], Harness.Rows(zip, "#added"));
        // Extract-only: nothing is sent, so no marker.
        Assert.False(File.Exists(zip + ".uploaded"));
    }

    [Fact]
    public void ConfigWithoutProviderKeyEndsWithExitCodeOneNamingIt()
    {
        var folder = Harness.NewFolder();
        var config = Harness.CsvConfig(folder, Guid.NewGuid(), Harness.WriteOrders(folder, "1;a"));
        ((JObject)config["DataSource"]!).Remove("ProviderKey");

        // A child process gives the real exit code and console text of the failing run.
        var (exitCode, output) = Harness.Run("ingest", "-c", Harness.Write(folder, config));

        Assert.Equal(1, exitCode);
        Assert.Contains("providerKey", output, StringComparison.OrdinalIgnoreCase);
        // Since the run fails on the missing key, no Logs folder may exist under the working
        // folder.
        Assert.False(Directory.Exists(Path.Combine(folder, "work", "Logs")));
    }

    [Fact]
    public void JsonLogFormatWritesCompactJsonEvents()
    {
        var folder = Harness.NewFolder();
        var config = Harness.CsvConfig(folder, Guid.NewGuid(), Harness.WriteOrders(folder, "1;a"));

        var (exitCode, output) = Harness.Run("ingest", "-c", Harness.Write(folder, config), "--log-format", "json");

        Assert.Equal(0, exitCode);
        // Every non-empty output line must parse as a JSON object. "@mt" is the message-template
        // field of Serilog's compact JSON format.
        var events = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        Assert.Contains(events, e => ((string?)e["@mt"])?.Contains("Processing finished successfully") == true);
        // One event reports the chosen format and that it came from the command-line option.
        Assert.Contains(events, e => (string?)e["LogFormat"] == "json" && (string?)e["LogFormatSource"] == "cli");
    }
}
