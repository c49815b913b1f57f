/*
 * Runs a diff-based ingestion from a JSON-lite query provider. The provider is built from the
 * input's connection options and settings, receives the ordered queries, and fetches all API data
 * into the ingestion folder. Each message type's result file, a top-level JSON array of row
 * arrays, is then streamed row by row into a diff writer and a statistics writer together.
 * Afterwards, empty diff files are finalized for deleted sources, and added and deleted paths with
 * their statistics go onto the progress channel. Unless extract-only is set, updating the info
 * files is deferred to a confirm action.
 */
using System.Collections;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class JsonLiteQueryApiOperation : IIngestionOperation
{
    private readonly ILogger<JsonLiteQueryApiOperation> _logger;
    private readonly ProviderFactory _providerFactory;
    private readonly IOperationConfigurationProvider _configurationProvider;

    public JsonLiteQueryApiOperation(
        ILogger<JsonLiteQueryApiOperation> logger,
        IOperationConfigurationProvider configurationProvider,
        ProviderFactory providerFactory)
    {
        _logger = logger;
        _configurationProvider = configurationProvider;
        _providerFactory = providerFactory;
    }

    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        try
        {
            var provider = _providerFactory.CreateProvider<IJsonLiteQueryProvider>(
                input.ProviderKey,
                new ProviderOptions(progressWriter.Logger)
                {
                    OptionsProperties = input.ConnectionOptions,
                    DefaultOptionsProperties = input.DefaultConnectionOptions,
                    SettingsProperties = input.Settings,
                    DefaultSettingsProperties = input.DefaultSettings
                });

            var options = new OutputWriterOptions
            {
                CompressionType = _configurationProvider.CompressionType,
                SimpleMapping = true,
                BatchSize = provider.BatchSize > 0 ? provider.BatchSize : 0
            };

            // Queries are sorted by ProcessingOrder once, so the provider and the loop in RunDiff
            // see the same order.
            var queriesInput = input.Queries
                .OrderBy(x => x.ProcessingOrder)
                .Select(q => new QueryRequest(input, q, null))
                .ToList();

            // The queries are set on the provider before RunDiff asks it to fetch.
            provider.SetQueries(queriesInput);

            await RunDiff(provider, queriesInput, input, progressWriter, options);
        }
        finally
        {
            // The channel is completed even when an exception escapes, so readers are never left
            // waiting for more results.
            progressWriter.Channel.Writer.Complete();
        }
    }

    private async Task RunDiff(
        IJsonLiteQueryProvider provider,
        IReadOnlyCollection<QueryRequest> queriesInput,
        IIngestionOperationInput input,
        OperationProgressWriter progressWriter,
        OutputWriterOptions options)
    {
        var infoManager = new DiffTypeFileManager(_configurationProvider, input);
        var results = await provider.FetchDataFromApis(infoManager.IngestionFolderPath);

        // This size is computed once over all results and passed to every statistics entry.
        var providerUnitBytes = ProviderUnitSize.LargestOf(results);

        // With no configured queries in extract-only mode, one query is made per result, using the
        // result's position as ProcessingOrder; three results give orders 0, 1 and 2.
        var queries = queriesInput.Count == 0 && _configurationProvider.ExtractOnly
            ? results.Select((r, i) => new QueryRequest(input,
                new IngestionQueryVm { MessageType = r.Item1, ProcessingOrder = i }, null)).ToList()
            : queriesInput;

        var statistics = new Dictionary<string, QueryStatistics>(queries.Count);

        foreach (var query in queries)
        {
            try
            {
                // When no result matches, FirstOrDefault returns the default tuple with a null
                // Item1, which the whitespace check below catches; a blank message type is skipped
                // the same way.
                var result = results.FirstOrDefault(x => x.Item1 == query.MessageType);
                if (string.IsNullOrWhiteSpace(result.Item1))
                {
                    _logger.LogWarning("Message type '{Key}' has no result", query.MessageType);
                    continue;
                }

                var writeCounter = new PayloadCounter();
                // The options object is shared across queries, so each query's writer gets a fresh
                // counter here.
                options.PayloadCounter = writeCounter;
                var statisticsWriter = new StatisticsWriter(writeCounter, diff: true);
                var sourceInfo = infoManager.GetFileInfo(query);
                IRowOutputWriter fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(sourceInfo, options);
                try
                {
                    foreach (var lineData in EnumerateResult(result.Item2))
                    {
                        // Each row is written to the diff file and to the statistics at the same
                        // time.
                        await Task.WhenAll(fileWriter.Write(lineData), statisticsWriter.Write(lineData));
                    }
                }
                finally
                {
                    // Both writers are closed even if reading the file fails; the diff counters
                    // are merged only after Close.
                    await Task.WhenAll(fileWriter.Close(), statisticsWriter.Close());
                    if (fileWriter is JsonLiteDiffRowOutputWriter diffWriter)
                        statisticsWriter.AddDiffCounters(diffWriter.Counters);
                }

                // Dictionary.Add throws if two queries share a message type, which the catch below
                // logs and rethrows.
                statistics.Add(query.MessageType, statisticsWriter.Get(providerUnitBytes));
            }
            catch (Exception e)
            {
                // The error is logged with the query key and then rethrown, so the remaining
                // queries are not processed.
                _logger.LogWarning(e, "Query error {Key}: {Query}", query.Key, query.MessageType);
                throw;
            }
        }

        // Messages that currently have no source produce no result file; finalize an empty diff file so
        // rows that no longer exist are reported as deleted instead of being dropped.
        var deletedInfos = infoManager.GetDeletedInfo();
        foreach (var info in deletedInfos)
        {
            var writer = OutputWriterFactory.CreateJsonLiteDiffWriter(info, options);
            await writer.Close();
        }

        foreach (var info in infoManager.GetSavedFileInfo())
        {
            // Saved file infos are matched to queries by Key; an info with no matching query is
            // ignored.
            var query = queries.FirstOrDefault(x => x.Key == info.Key);
            if (query == null)
                continue;

            // A saved file whose query was skipped for lack of a result has no statistics entry,
            // so it is skipped here as well.
            if (!statistics.TryGetValue(query.MessageType, out var statisticsInfo))
                continue;

            // Paths are tagged with their change type, and added paths are listed before deleted
            // ones in the result.
            var added = info.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
            var deleted = info.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

            await progressWriter.Channel.Writer.WriteAsync(
                new QueryResult(query.MessageType, added.Concat(deleted).ToList(), statisticsInfo));
        }

        if (!_configurationProvider.ExtractOnly)
        {
            // Info files are updated only once the progress writer confirms, and never in
            // extract-only mode.
            progressWriter.AddConfirmAction(infoManager.UpdateInfoFiles);
        }
    }

    /// <summary>
    /// Reads the file lazily, converting each array element to an object array and skipping
    /// elements that convert to null; the reader is disposed when enumeration ends.
    /// </summary>
    private static IEnumerable<object[]> EnumerateResult(string filePath)
    {
        using var reader = new JsonTextReader(new StreamReader(File.OpenRead(filePath)));
        var loadSettings = new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Ignore };

        var jsonSerializer = JsonSerializer.CreateDefault();

        foreach (var token in LoadEnumerable(reader, loadSettings))
        {
            var result = token.ToObject<object[]>(jsonSerializer);
            if (result != null)
                yield return result;
        }
    }

    private static IEnumerable<JToken> LoadEnumerable(JsonReader reader, JsonLoadSettings? settings = null)
    {
        // The first content token must open an array.
        reader.MoveToContentAndAssertAsync().AssertTokenType(JsonToken.StartArray);

        // Array elements are loaded one at a time until the closing bracket, so the whole file is
        // never held as one token.
        while (reader.ReadToContentAndAssert().TokenType != JsonToken.EndArray)
        {
            yield return JToken.Load(reader, settings);
        }
    }
}
