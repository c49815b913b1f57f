/*
 * Tests the output side of a run with no provider involved. File managers decide where each
 * query's output goes, and OutputWriterFactory writers stream rows or documents into gzip files.
 * StatisticsWriter shares a PayloadCounter with those writers and reports counts and byte sizes.
 * Full runs write numbered batch files. Diff runs compare rows with a hash baseline that an
 * earlier run left under "!Hash" and write added and deleted files. Query transformations fill
 * placeholders from the request and settings.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Core.Provider.Transformation;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class FrameworkTests : IDisposable
{
    private readonly string _workingFolder = Directory.CreateTempSubdirectory("fw-tests").FullName;

    public void Dispose() => Directory.Delete(_workingFolder, true);

    [Fact]
    public async Task FullRunWritesGzipBatchesOfBatchSizeAndReportsTheirBytes()
    {
        // Processing order 3 shows up as "03" in each file name.
        var input = new Input("run1", Query("Tables", 3));
        var fileManager = new FullTypeFileManager(new Config(_workingFolder), input);
        // The database "db" becomes the file-name prefix.
        var info = fileManager.GetFileInfo(new QueryRequest(input, input.Queries.First(), "db"));
        var counter = new PayloadCounter();
        // BatchSize 2 splits five rows into batches of 2, 2 and 1. ConvertBooleanToNumeric writes
        // true as 1, so row 2 becomes [2,"name2",1].
        var options = new OutputWriterOptions { BatchSize = 2, CompressionType = CompressionType.Zip, ConvertBooleanToNumeric = true, PayloadCounter = counter };
        var statistics = new StatisticsWriter(counter, true);

        var writer = OutputWriterFactory.CreateJsonLiteWriter(info, options);
        for (var i = 1; i <= 5; i++)
        {
            object[] row = [i, $"name{i}", i % 2 == 0];
            // The writer and the statistics writer each receive every row.
            await Task.WhenAll(writer.Write(row), statistics.Write(row));
        }

        await Task.WhenAll(writer.Close(), statistics.Close());

        // Files are named database#order#messageType#batch.json.gz.
        Assert.Equal(["db#03#Tables#001.json.gz", "db#03#Tables#002.json.gz", "db#03#Tables#003.json.gz"],
            info.OutputPaths.Select(x => Path.GetFileName(x.Item2)));
        Assert.Equal([1, 2, 3], info.OutputPaths.Select(x => x.Item1));
        // Every file lies under the working folder, the input's "ds" folder and "Ingestion#" plus
        // the run key.
        Assert.All(info.OutputPaths, x => Assert.StartsWith(Path.Combine(_workingFolder, "ds", "Ingestion#run1"), x.Item2));

        var files = info.OutputPaths.Select(x => ReadArray(x.Item2)).ToList();
        Assert.Equal([2, 2, 1], files.Select(x => x.Count));
        Assert.Equal("[2,\"name2\",1]", files[0][1].ToString(Formatting.None));

        var stats = statistics.Get();
        Assert.Equal(5, stats.RowCount);
        // OutputBytes is the sum of the compressed file sizes and MaxBatchBytes is the largest of
        // them. PayloadBytes totals the decompressed content.
        Assert.Equal(info.OutputPaths.Sum(x => new FileInfo(x.Item2).Length), stats.OutputBytes);
        Assert.Equal(info.OutputPaths.Max(x => new FileInfo(x.Item2).Length), stats.MaxBatchBytes);
        Assert.Equal(info.OutputPaths.Sum(x => Decompress(x.Item2).Length), stats.PayloadBytes);
    }

    [Fact]
    public async Task DiffRunReportsAddedAndDeletedRowsAgainstTheBaselineUnderHash()
    {
        var config = new Config(_workingFolder);
        // The first run writes Tables and Views, and UpdateInfoFiles then records one baseline
        // file per message type.
        var first = new Input("run1", Query("Tables", 1), Query("Views", 2));
        var firstManager = new DiffTypeFileManager(config, first);
        await WriteDiff(firstManager, first, "Tables", [[1, "a"], [2, "b"], [3, "c"]]);
        await WriteDiff(firstManager, first, "Views", [[9, "v"]]);
        firstManager.UpdateInfoFiles();

        var hashFolder = Path.Combine(_workingFolder, "ds", "!Hash");
        var baseline = JObject.Parse(File.ReadAllText(Path.Combine(hashFolder, "_#Tables.json")));
        // The baseline's HashPath is relative and uses forward slashes. With no database, names
        // start with "_#".
        Assert.Equal("ds/Ingestion#run1/_#01#Tables.hash.gz", baseline["HashPath"]!.Value<string>());

        // The second run no longer asks for Views.
        var second = new Input("run2", Query("Tables", 1));
        var secondManager = new DiffTypeFileManager(config, second);
        // Against the baseline rows 1, 2 and 3, the rows 2, 3 and 4 give one added row (4) and one
        // deleted row (1), after loading three hash entries.
        var (info, counters) = await WriteDiff(secondManager, second, "Tables", [[2, "b"], [3, "c"], [4, "d"]]);

        Assert.Equal("[[4,\"d\"]]", ReadArray(Assert.Single(info.DiffAddedPaths).Item2).ToString(Formatting.None));
        Assert.Equal("[[1,\"a\"]]", ReadArray(Assert.Single(info.DiffDeletedPaths).Item2).ToString(Formatting.None));
        Assert.Equal((1, 1, 3), (counters.Added, counters.Deleted, counters.HashEntriesLoaded));

        // Views is in the baseline but was not requested this run. Closing a diff writer that
        // received no rows writes every baseline row of Views as deleted.
        var gone = Assert.Single(secondManager.GetDeletedInfo());
        await OutputWriterFactory.CreateJsonLiteDiffWriter(gone, new OutputWriterOptions { CompressionType = CompressionType.Zip }).Close();
        Assert.Equal("_#Views#001#deleted.json.gz", Path.GetFileName(Assert.Single(gone.DiffDeletedPaths).Item2));
        Assert.Equal("[[9,\"v\"]]", ReadArray(gone.DiffDeletedPaths[0].Item2).ToString(Formatting.None));

        secondManager.UpdateInfoFiles();
        // Updating the info files drops the Views baseline, so only Tables remains.
        Assert.Equal(["_#Tables.json"], Directory.GetFiles(hashFolder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task JsonDocumentsAreCountedAsItemsNotRows()
    {
        var input = new Input("run1", Query("Reports", 1));
        var info = new FullTypeFileManager(new Config(_workingFolder), input).GetFileInfo(new QueryRequest(input, input.Queries.First(), ""));
        var counter = new PayloadCounter();
        var statistics = new StatisticsWriter(counter, false);

        JToken[] documents = [JObject.Parse("{\"id\":1}"), JObject.Parse("{\"id\":2,\"name\":\"longer\"}")];
        for (var i = 0; i < documents.Length; i++)
        {
            // Each document gets its own writer with batch number i + 1. All the writers share the
            // statistics' counter.
            var writer = OutputWriterFactory.CreateJsonOutputWriter(info, CompressionType.Zip, i + 1, counter);
            await writer.Write(documents[i]);
            await writer.Close();
        }

        await statistics.Close();
        var stats = statistics.Get(0);

        // With an empty database the file names start directly with "#".
        Assert.Equal(["#01#Reports#001.json.gz", "#01#Reports#002.json.gz"], info.OutputPaths.Select(x => Path.GetFileName(x.Item2)));
        Assert.Equal(documents[1].ToString(Formatting.None), Decompress(info.OutputPaths.Last().Item2));
        // Documents count as items, so RowCount is null. MaxItemBytes is the compact length of the
        // larger document.
        Assert.Null(stats.RowCount);
        Assert.Equal(2, stats.ItemCount);
        Assert.Equal(documents[1].ToString(Formatting.None).Length, stats.MaxItemBytes);
        Assert.Equal(info.OutputPaths.Sum(x => new FileInfo(x.Item2).Length), stats.OutputBytes);
    }

    [Fact]
    public void ReplaceTransformationsFillTheQueryFromRequestAndSettings()
    {
        // A "query." source reads from the request and a "settings." source from the provider
        // settings. Any other source is used as a literal.
        var options = JObject.Parse("""
            {"queryTransformations": [
                {"type": "replace", "source": "query.Database", "target": "__##DATABASE##__"},
                {"type": "replace", "source": "settings.Schemas", "target": "__SCHEMAS__"},
                {"type": "replace", "source": "plain", "target": "__LITERAL__"}
            ]}
            """);
        var input = new Input("run1", Query("Tables", 1));
        var request = new QueryRequest(input, input.Queries.First(), "O'Brien");
        var settings = JsonConvert.DeserializeObject<DatabaseProviderSettings>("{\"Schemas\": [\"a\", \" \", \"b\"]}")!;

        // QueryTransformationSerializer picks the concrete transformation from each entry's
        // "type".
        var transformations = options["queryTransformations"]!.ToObject<List<IQueryTransformation>>(QueryTransformationSerializer.Create())!;
        var reader = new TransformationValueReader(settings, request);
        // The transformations run in list order, each one handling the previous one's output.
        var query = transformations.Aggregate("select '__##DATABASE##__', '__SCHEMAS__', '__LITERAL__'", (text, t) => t.Handle(text, reader));

        // The apostrophe in the database name is doubled. The schemas ["a", " ", "b"] lose the
        // blank entry and join as "a,b".
        Assert.Equal("select 'O''Brien', 'a,b', 'plain'", query);
    }

    private async Task<(HashFileInfo, JsonLiteDiffRowOutputWriter.DiffCounters)> WriteDiff(DiffTypeFileManager manager, Input input, string messageType, object[][] rows)
    {
        var info = manager.GetFileInfo(new QueryRequest(input, input.Queries.Single(x => x.MessageType == messageType)));
        // The writer is created on every call. WriteDiff casts it back to its concrete type to
        // read the added, deleted and loaded counters.
        var writer = OutputWriterFactory.CreateJsonLiteDiffWriter(info, new OutputWriterOptions { CompressionType = CompressionType.Zip, SimpleMapping = true });
        foreach (var row in rows)
        {
            await writer.Write(row);
        }

        await writer.Close();
        return (info, ((JsonLiteDiffRowOutputWriter)writer).Counters);
    }

    private static JArray ReadArray(string path) => JArray.Parse(Decompress(path));

    /// <summary>
    /// CompressionType.Zip files are gzip streams, so GZipStream reads them.
    /// </summary>
    private static string Decompress(string path)
    {
        using var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// ProcessingOrder becomes the two-digit order in output file names.
    /// </summary>
    private static IngestionQueryVm Query(string messageType, int order) =>
        new() { MessageType = messageType, ProcessingOrder = order, Query = "select 1" };

    private sealed record Config(string WorkingFolder) : IOperationConfigurationProvider
    {
        public bool ExtractOnly => false;

        public CompressionType CompressionType => CompressionType.Zip;
    }

    /// <summary>
    /// Format is Diff for every test; the full-run tests still use FullTypeFileManager and get
    /// full-run output.
    /// </summary>
    private sealed class Input(string runKey, params IngestionQueryVm[] queries) : IIngestionOperationInput
    {
        public string IngestionRunKey => runKey;
        public string ProviderKey => "core_test";
        public IngestionFormatType Format => IngestionFormatType.Diff;
        public IReadOnlyDictionary<string, object> ConnectionOptions { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> DefaultConnectionOptions { get; } = new Dictionary<string, object>();
        public IReadOnlyDictionary<string, object> DefaultSettings { get; } = new Dictionary<string, object>();
        public IReadOnlyCollection<IngestionQueryVm> Queries => queries;
        public string Identifier => "test";
        public string GetFolderPath() => "ds";
    }
}
