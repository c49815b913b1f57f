/*
 * Runs the program's ingest, upload and scheduled modes against a separate IngestionCloud process.
 * CloudStandIn starts that process once for the test class inside a network namespace through ip
 * netns exec. It reads the bound URL from the process's log and exposes its data folder, where
 * tests write data-source definitions and read back what the cloud stored. Each test points the
 * config's IngestionCloud section at that URL, runs the program through Harness, and checks both
 * the archives left locally and the inputs the cloud received.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Shared.Services;

namespace BelnoNex.Tests;

/// <summary>
/// The ingestion-cloud stand-in (stubs/IngestionCloud), started for the tests in the network namespace
/// that .ci/run makes (TEST_CLOUD_NETNS), on its documentation-range address (TEST_CLOUD_ADDRESS).
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    /// <summary>
    /// Passed to the cloud as --ApiToken and copied into every config, so requests are accepted.
    /// ArchiveIsKeptWhenTheUploadFails swaps it to get a refusal.
    /// </summary>
    public const string ApiToken = "test-api-token";

    private readonly Process _process;

    public CloudStandIn()
    {
        DataFolder = Harness.NewFolder();
        var address = Environment.GetEnvironmentVariable("TEST_CLOUD_ADDRESS") ?? "198.51.100.2";

        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        // Climbs from the test output folder to the first ancestor that holds
        // stubs/IngestionCloud.
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "IngestionCloud")))
        {
            root = root.Parent!;
        }

        var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The cloud's dll is taken from the same two folder names as the test's own output path,
        // bin.Parent and bin, so both builds must share configuration and framework. Port 0 lets
        // the system choose a free port.
        foreach (var arg in new[]
                 {
                     "netns", "exec", Environment.GetEnvironmentVariable("TEST_CLOUD_NETNS") ?? "ingestion-cloud", "dotnet",
                     Path.Combine(root.FullName, "stubs", "IngestionCloud", "bin", bin.Parent!.Name, bin.Name, "IngestionCloud.dll"),
                     "--urls", $"http://{address}:0", "--ApiToken", ApiToken, "--DataFolder", DataFolder
                 })
        {
            start.ArgumentList.Add(arg);
        }

        // Kestrel reports the port it was given.
        var listening = new TaskCompletionSource<string>();
        var errors = new StringBuilder();
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) =>
        {
            // IndexOf of -1 fails the pattern. Otherwise `at` marks the marker, and the trimmed
            // text after it is the URL. TrySetResult ignores any later listening lines.
            if (e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) is >= 0 and var at)
            {
                listening.TrySetResult(e.Data[(at + "Now listening on: ".Length)..].Trim());
            }
        };
        _process.ErrorDataReceived += (_, e) => errors.AppendLine(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Waits up to 60 seconds; on timeout, the standard error collected so far is put into the
        // exception.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            throw new InvalidOperationException("The ingestion-cloud stand-in did not start: " + errors);
        }

        Url = listening.Task.Result;
    }

    public string Url { get; }

    public string DataFolder { get; }

    /// <summary>
    /// Writes the definition as data-sources/&lt;uuid&gt;.json in the cloud's data folder; the
    /// cloud's answers for that data source come from this file.
    /// </summary>
    public void DataSource(Guid uuid, object dataSource) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(DataFolder, "data-sources")).FullName, uuid + ".json"),
            JObject.FromObject(dataSource).ToString());

    /// <summary>The JSON inputs the stand-in stored under <paramref name="kind"/> for a data source.</summary>
    public List<(string Path, JObject Input)> Received(string kind, Guid uuid)
    {
        // Keeps the JSON files whose DataSourceGuid, in either casing, matches ignoring case,
        // sorted by path. A kind that was never written gives an empty list.
        var folder = Path.Combine(DataFolder, kind);
        return !Directory.Exists(folder)
            ? []
            : Directory.GetFiles(folder, "*.json")
                .Select(p => (p, JObject.Parse(File.ReadAllText(p))))
                .Where(x => string.Equals((string?)(x.Item2["DataSourceGuid"] ?? x.Item2["dataSourceGuid"]), uuid.ToString(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.p)
                .ToList();
    }

    public void Dispose()
    {
        // Waiting after Kill ensures the process has ended before it is disposed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// xUnit runs tests of the same collection one after another, never in parallel.
/// </summary>
[Collection("program")]
public sealed class CloudTests : IClassFixture<CloudStandIn>
{
    /// <summary>
    /// One query for the orders message type over the id and name columns.
    /// </summary>
    private static readonly object[] OrderQueries = [new { messageType = "orders", query = "{id}, {name}", processingOrder = 0 }];

    private readonly CloudStandIn _cloud;

    public CloudTests(CloudStandIn cloud)
    {
        _cloud = cloud;
    }

    private JObject CloudConfig(string folder, Guid uuid, string data)
    {
        // extractOnly false lets the run go on to upload. Emptying MessageTypes makes the queries
        // come from the cloud.
        var config = Harness.CsvConfig(folder, uuid, data, extractOnly: false);
        config["IngestionCloud"] = JObject.FromObject(new { UrlAddress = _cloud.Url, ApiToken = CloudStandIn.ApiToken });
        config["MessageTypes"] = new JArray();
        return config;
    }

    [Fact]
    public void IngestTakesTheQueriesFromTheCloudAndSendsTheArchive()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        _cloud.DataSource(uuid, new { queries = OrderQueries });

        // The output doubles as the failure message when the exit code is not zero.
        var (exitCode, output) = Harness.Run("ingest", "-c", Harness.Write(folder, CloudConfig(folder, uuid, Harness.WriteOrders(folder, "1;a"))));

        Assert.True(exitCode == 0, output);

        var zip = Assert.Single(Harness.Zips(folder, "core_csv", uuid));
        Assert.True(File.Exists(zip + ".uploaded"));
        Assert.Equal([["1", "a"]], Harness.Rows(zip, "#added"));
        var (path, input) = Assert.Single(_cloud.Received("uploads", uuid));
        // The cloud stores each archive beside its input, named as the archive plus ".input.json",
        // so cutting that suffix off gives the stored archive.
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(path[..^".input.json".Length]));
        // The first diff run is flagged as a restart.
        Assert.True((bool)input["restart"]!);
    }

    [Fact]
    public async Task FailingExtractionIsReportedWithItsLogTail()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        // The query refers to a column the data does not have, so extraction fails.
        _cloud.DataSource(uuid, new { queries = new[] { new { messageType = "orders", query = "{missing}", processingOrder = 0 } } });

        Assert.Equal(1, await Harness.Ingest(Harness.Write(folder, CloudConfig(folder, uuid, Harness.WriteOrders(folder, "1;a")))));

        var (path, input) = Assert.Single(_cloud.Received("run-failed", uuid));
        Assert.StartsWith("Extraction failed", (string?)input["Reason"]);
        // The cloud keeps the log tail beside the input with a .log extension, and it must contain
        // the run's start line.
        Assert.Contains("started - format", File.ReadAllText(Path.ChangeExtension(path, ".log")));
        // A partial archive is not kept.
        Assert.Empty(Harness.Zips(folder, "core_csv", uuid));
    }

    [Fact]
    public async Task ProviderVersionMismatchAbortsBeforeExtracting()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        _cloud.DataSource(uuid, new { queries = OrderQueries, providerVersion = "2.0.0" });
        var config = CloudConfig(folder, uuid, Harness.WriteOrders(folder, "1;a"));
        // With the check on, a providerVersion of 2.0.0 from the cloud against local 1.0.0 fails
        // the run before any data-source folder is created.
        config["General"]!["CheckProviderVersion"] = true;

        Assert.Equal(1, await Harness.Ingest(Harness.Write(folder, config)));

        var (_, input) = Assert.Single(_cloud.Received("run-failed", uuid));
        Assert.StartsWith("Provider version mismatch: local 1.0.0", (string?)input["Reason"]);
        Assert.False(Directory.Exists(Harness.DataSourceFolder(folder, "core_csv", uuid)));
    }

    [Fact]
    public async Task ArchiveIsKeptWhenTheUploadFails()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        var config = CloudConfig(folder, uuid, Harness.WriteOrders(folder, "1;a"));
        // The queries are in the config, so the upload is the first call, and the cloud refuses the token.
        config["MessageTypes"] = JArray.FromObject(new[] { new { Key = "orders", Query = "{id}, {name}" } });
        // With the queries already in the config, the upload is the first cloud call, and the
        // wrong token makes it fail.
        config["IngestionCloud"]!["ApiToken"] = "not-the-token";

        Assert.Equal(1, await Harness.Ingest(Harness.Write(folder, config)));

        var zip = Assert.Single(Harness.Zips(folder, "core_csv", uuid));
        Assert.Equal([["1", "a"]], Harness.Rows(zip, "#added"));
        // No .uploaded marker: the archive stays pending instead of being counted as sent.
        Assert.False(File.Exists(zip + ".uploaded"));
        Assert.Empty(_cloud.Received("uploads", uuid));
    }

    [Fact]
    public async Task RestartAskedByTheCloudSeedsAgainAndFlagsTheUpload()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        _cloud.DataSource(uuid, new { queries = OrderQueries });
        var config = Harness.Write(folder, CloudConfig(folder, uuid, Harness.WriteOrders(folder, "1;a")));
        Assert.Equal(0, await Harness.Ingest(config));
        var first = Assert.Single(Harness.Zips(folder, "core_csv", uuid));

        // The data source now carries a restart request, which the next run must act on.
        _cloud.DataSource(uuid, new { queries = OrderQueries, restartRequestedAt = "2026-01-02T03:04:05.000Z" });
        await Task.Delay(1100);
        Assert.Equal(0, await Harness.Ingest(config));

        // The data-source folder was set aside, so the first archive went with it and all rows are new again.
        var second = Assert.Single(Harness.Zips(folder, "core_csv", uuid));
        Assert.NotEqual(first, second);
        Assert.Equal([["1", "a"]], Harness.Rows(second, "#added"));
        var input = _cloud.Received("uploads", uuid).Last().Input;
        Assert.True((bool)input["restart"]!);
        // The requested time reaches the upload input as the same UTC instant the cloud gave.
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), (DateTime)input["restartRequestedAt"]!);
    }

    [Fact]
    public void UploadSendsTheArchiveAndNothingForAMissingFile()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        var data = Harness.WriteOrders(folder, "1;a");
        var config = Harness.Write(folder, CloudConfig(folder, uuid, data));

        // A missing file ends with exit code 1 and "File not found", and nothing reaches the
        // cloud.
        var (exitCode, output) = Harness.Run("upload", "-c", config, "-p", Path.Combine(folder, "missing.zip"));

        Assert.Equal(1, exitCode);
        Assert.Contains("File not found", output);
        Assert.Empty(_cloud.Received("uploads", uuid));

        var zip = Path.Combine(folder, "run.zip");
        ZipFile.CreateFromDirectory(data, zip);
        (exitCode, output) = Harness.Run("upload", "-c", config, "-p", zip);

        Assert.True(exitCode == 0, output);
        var (path, _) = Assert.Single(_cloud.Received("uploads", uuid));
        // The cloud keeps the uploaded file name after a prefix, so the stored input ends in
        // -run.zip.input.json.
        Assert.EndsWith("-run.zip.input.json", path);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(path[..^".input.json".Length]));
    }

    [Fact]
    public async Task CronScheduleRunsImmediatelyThenAgainUntilCancelledAndABadOneFailsTheRun()
    {
        var folder = Harness.NewFolder();
        var uuid = Guid.NewGuid();
        var config = Harness.CsvConfig(folder, uuid, Harness.WriteOrders(folder, "1;a"));
        // Every five minutes, plus one run right away at start.
        config["General"]!["Cron"] = "*/5 * * * *";
        config["General"]!["RunImmediately"] = true;
        // Replacing ITimeService with SteppingClock makes each wait the schedule computes already
        // over, so runs follow one another without real delay.
        var clock = new SteppingClock();

        using var host = Harness.Build(Harness.Write(folder, config), services: s => s.AddSingleton<ITimeService>(clock));
        await host.StartAsync();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Polls in real time for up to 60 seconds until the data-source folder holds two archives.
        while (!Directory.Exists(Harness.DataSourceFolder(folder, "core_csv", uuid)) || Harness.Zips(folder, "core_csv", uuid).Length < 2)
        {
            Assert.True(DateTime.UtcNow < deadline, "the schedule did not run twice");
            await Task.Delay(50);
        }

        // Stopping must finish within 30 seconds, and cancelling the schedule must leave the exit
        // code at 0.
        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, Environment.ExitCode);

        // An expression that does not parse ends the program as a failed run does.
        config["General"]!["Cron"] = "*/5 * *";
        // An expression with three fields is run as a normal ingest, which must end with exit code
        // 1 and name the expression.
        var (exitCode, output) = Harness.Run("ingest", "-c", Harness.Write(folder, config));
        Assert.Equal(1, exitCode);
        Assert.Contains("Invalid cron expression '*/5 * *'", output);
    }

    /// <summary>A clock that moves ten minutes on at every reading, so the schedule's waits are already over.</summary>
    private sealed class SteppingClock : ITimeService
    {
        /// <summary>
        /// Starts at a fixed UTC midnight; the first reading gives 00:10 and the next 00:20, always
        /// more than the five-minute cron step.
        /// </summary>
        private DateTime _now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private DateTime Next() => _now = _now.AddMinutes(10);

        public DateTime GetUtcNow() => Next();
        public DateTimeOffset GetOffsetNow() => new(Next());
        public DateTime GetNow() => Next();
        public DateOnly GetUtcToday() => DateOnly.FromDateTime(Next());
        public DateTime GetZoneTimeNow(string timeZone) => Next();
        /// <summary>
        /// Returns the time unchanged, with no zone applied.
        /// </summary>
        public DateTime ConvertFromUtcToZoneTime(DateTime utcTime, string timeZone) => utcTime;
    }
}
