/*
 * Runs an ingestion for a JSON query provider and reports every written file on the progress
 * channel. The provider is built from the input's connection options and settings, and its
 * provider-specific results are written first, one file per result, named by type with a per-type
 * rank. Then each non-blank query in the input runs in ProcessingOrder, and each page it returns
 * goes to its own numbered output. A QueryResult carrying the file paths and payload statistics is
 * sent for each output. Whatever happens, the finally block disposes the collected tokens and the
 * provider and completes the channel writer.
 */
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class JsonRestQueryApiOperation : IIngestionOperation
{
    private readonly ILogger<JsonRestQueryApiOperation> _logger;
    private readonly ProviderFactory _providerFactory;
    private readonly IOperationConfigurationProvider _configurationProvider;

    public JsonRestQueryApiOperation(
        ILogger<JsonRestQueryApiOperation> logger,
        IOperationConfigurationProvider configurationProvider,
        ProviderFactory providerFactory)
    {
        _logger = logger;
        _configurationProvider = configurationProvider;
        _providerFactory = providerFactory;
    }

    /// <summary>
    /// The finally block completes the channel writer even when an exception escapes, so a consumer
    /// reading the channel can finish instead of waiting for more results.
    /// </summary>
    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        var ownedResults = new List<IDisposable>();
        IJsonQueryProvider? provider = null;
        try
        {
            provider = _providerFactory.CreateProvider<IJsonQueryProvider>(input.ProviderKey,
                new ProviderOptions(progressWriter.Logger)
                {
                    OptionsProperties = input.ConnectionOptions,
                    DefaultOptionsProperties = input.DefaultConnectionOptions,
                    SettingsProperties = input.Settings,
                    DefaultSettingsProperties = input.DefaultSettings
                });


            var fileManager = new FullTypeFileManager(_configurationProvider, input);
            // Provider-specific results are all written before any query in input.Queries runs.
            var results = GetProviderSpecific(provider);

            // Counts how often each type name has appeared, so that repeated types get distinct
            // file names.
            var typeNumbering = new Dictionary<string, int>();
            FullTypeFileManager.FileInfo info;
            StatisticsWriter typeStatistics;
            await foreach (var (type, result) in results)
            {
                // Disposable nodes within a container result are collected so the finally block
                // can dispose them after every file is written.
                if (result is JContainer container)
                    ownedResults.AddRange(container.DescendantsAndSelf().OfType<IDisposable>());
                var number = GetRankForType(type, typeNumbering);
                // The rank is padded to two digits: the first "Table" result gets "00#Table" and
                // the second gets "01#Table".
                info = fileManager.GetFileInfo($"{number:00}#{type}");
                var counter = new PayloadCounter();
                // The statistics writer reads the same counter that the output writer fills, so it
                // must be closed after the file writer to capture the full payload.
                typeStatistics = new StatisticsWriter(counter, false);

                var fileWriter = OutputWriterFactory.CreateJsonOutputWriter(info,
                    _configurationProvider.CompressionType,
                    provider.UseSystemJson,
                    1,
                    counter);
                await fileWriter.Write(result);
                await fileWriter.Close();

                await typeStatistics.Close();

                // Only the first output path is reported for a provider-specific result, and
                // nothing is sent when the file manager produced no paths.
                if (info.OutputPaths.Count != 0)
                {
                    var (index, outputPath) = info.OutputPaths.First();
                    await progressWriter.Channel.Writer.WriteAsync(new QueryResult(
                        type,
                        [(index, outputPath, IngestionDataType.Full)],
                        typeStatistics.Get()));
                }
            }
            // Queries with an empty or whitespace-only text are skipped, and the rest run in
            // ascending ProcessingOrder.
            var queries =  input.Queries
                .Where(x => !string.IsNullOrWhiteSpace(x.Query))
                .OrderBy(x => x.ProcessingOrder)
                .Select(q => new QueryRequest(input, q));

            foreach (var query in queries)
            {
                info = fileManager.GetFileInfo(query);
                var counter = new PayloadCounter();
                typeStatistics = new StatisticsWriter(counter, false);

                if (!await GetData(provider, query, info, counter))
                {
                    _logger.LogWarning("Ingestion {@DataSource}: Data for query {@Query} is null",
                        input.Identifier,
                        query.Key);
                    continue;
                }

                await typeStatistics.Close();

                // One QueryResult is sent per output path, all sharing the statistics gathered
                // across every page of the query.
                foreach (var (index, outputPath) in info.OutputPaths)
                {
                    await progressWriter.Channel.Writer.WriteAsync(new QueryResult(
                        query.MessageType,
                        [(index, outputPath, IngestionDataType.Full)],
                        typeStatistics.Get()));
                }
            }
        }
        finally
        {
            foreach (var disposable in ownedResults)
                disposable.Dispose();

            (provider as IDisposable)?.Dispose();
            // Completion comes after disposal, so a reader that sees the channel finish knows the
            // provider has been disposed.
            progressWriter.Channel.Writer.Complete();
        }
    }

    private static IAsyncEnumerable<(string Type, JToken Result)> GetProviderSpecific(IJsonQueryProvider provider) =>
        provider.FetchProviderSpecific();

    /// <summary>
    /// Writes each result streamed by the provider for the query to its own output, numbered from 1
    /// upward. A null result is written as an empty string. The shared counter accumulates across
    /// all pages, so the caller's statistics cover the whole query. The method returns true once
    /// the stream ends, even when it yielded no results.
    /// </summary>
    private async Task<bool> GetData(
        IJsonQueryProvider provider,
        QueryRequest query,
        FullTypeFileManager.FileInfo info,
        PayloadCounter counter)
    {
        var index = 1;
        await foreach (var result in provider.FetchQuery(query.Query))
        {
            var fileWriter = OutputWriterFactory.CreateJsonOutputWriter(info,
                _configurationProvider.CompressionType,
                index, counter);
            await fileWriter.Write(result ?? string.Empty);
            await fileWriter.Close();

            ++index;
        }

        return true;
    }

    /// <summary>
    /// Returns how many times the type has been seen before and records one more occurrence. An
    /// unseen type yields 0, then 1, then 2.
    /// </summary>
    private static int GetRankForType(string type, Dictionary<string, int> typeNumbering)
    {
        var rank = typeNumbering.GetValueOrDefault(type);
        typeNumbering[type] = rank + 1;

        return rank;
    }
}
