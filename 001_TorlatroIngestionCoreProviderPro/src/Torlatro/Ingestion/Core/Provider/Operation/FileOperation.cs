/*
 * Runs a file-based provider over the input's queries and turns each query's rows into diff files.
 * Run builds the provider from the input's key, settings and options, then RunDiff processes the
 * queries in ProcessingOrder. Each query streams its rows into a JsonLite diff writer and a
 * statistics writer. A shared DiffTypeFileManager then yields the added and deleted paths, which
 * are published per query. Updating the manager's info files is deferred to a confirm action and
 * skipped in extract-only mode.
 */
#pragma warning disable CA1308
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class FileOperation : IIngestionOperation
{
    private readonly ILogger<FileOperation> _logger;
    private readonly ProviderFactory _providerFactory;
    private readonly IOperationConfigurationProvider _configurationProvider;

    public FileOperation(ILogger<FileOperation> logger, IOperationConfigurationProvider configurationProvider, ProviderFactory providerFactory)
    {
        _logger = logger;
        _configurationProvider = configurationProvider;
        _providerFactory = providerFactory;
    }

    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        try
        {
            var provider = _providerFactory.CreateProvider<IFileDataProvider>(input.ProviderKey, new ProviderOptions(progressWriter.Logger)
            {
                OptionsProperties = input.ConnectionOptions,
                DefaultOptionsProperties = input.DefaultConnectionOptions,
                SettingsProperties = input.Settings,
                DefaultSettingsProperties = input.DefaultSettings
            });

            var options = new OutputWriterOptions
            {
                CompressionType = _configurationProvider.CompressionType,
                SimpleMapping = true
            };

            // OrderBy is stable, so queries with equal ProcessingOrder keep their input order.
            var queries = input.Queries.OrderBy(static x => x.ProcessingOrder).Select(q => new QueryRequest(input, q, null)).ToList();

            await RunDiff(provider, queries, input, progressWriter, options);
        }
        finally
        {
            progressWriter.Channel.Writer.Complete();
        }
    }

    private async Task RunDiff(IFileDataProvider provider, List<QueryRequest> queries, IIngestionOperationInput input,
        OperationProgressWriter progressWriter, OutputWriterOptions options)
    {
        var diffTypeFileManager = new DiffTypeFileManager(_configurationProvider, input);
        var statistics = new Dictionary<string, QueryStatistics>(queries.Count);

        foreach (var query in queries)
        {
            try
            {
                var payloadCounter = new PayloadCounter();
                // The options object is shared across queries, so a new counter is put in before
                // each query and its writer counts only that query's rows.
                options.PayloadCounter = payloadCounter;

                var statisticsWriter = new StatisticsWriter(payloadCounter, true);
                var hashFileInfo = diffTypeFileManager.GetFileInfo(query);
                var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(hashFileInfo, options);

                var rows = provider.FetchQuery(query);

                // Each row goes to both writers at once, and the next row is read only after both
                // finish.
                await foreach (var row in rows)
                    await Task.WhenAll(fileWriter.Write(row), statisticsWriter.Write(row));

                await Task.WhenAll(fileWriter.Close(), statisticsWriter.Close());

                // Diff counters are added only when the factory returned a
                // JsonLiteDiffRowOutputWriter.
                if (fileWriter is JsonLiteDiffRowOutputWriter diffWriter)
                    statisticsWriter.AddDiffCounters(diffWriter.Counters);

                // Two queries with the same MessageType make Add throw, and the catch below logs
                // and rethrows that.
                statistics.Add(query.MessageType, statisticsWriter.Get(0));
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Query error {Key}: {Query}", query.Key, query.MessageType);
                throw;
            }
        }

        var deletedFiles = diffTypeFileManager.GetDeletedInfo();

        // Each deleted entry gets a writer that is closed at once, without any rows being written.
        foreach (var deletedFile in deletedFiles)
            await OutputWriterFactory.CreateJsonLiteDiffWriter(deletedFile, options).Close();

        foreach (var info in diffTypeFileManager.GetSavedFileInfo())
        {
            // Saved entries are matched to queries by Key, and entries with no matching query are
            // skipped.
            var query = queries.FirstOrDefault(x => x.Key == info.Key);

            if (query is null)
                continue;

            var statistic = statistics[query.MessageType];

            // Paths are tagged Added or Deleted and published with the added ones first.
            var added = info.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
            var deleted = info.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

            await progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType, added.Concat(deleted).ToList(), statistic));
        }

        // In extract-only mode the info files are left unchanged after the run.
        if (!_configurationProvider.ExtractOnly)
        {
            progressWriter.AddConfirmAction(diffTypeFileManager.UpdateInfoFiles);
        }
    }
}
