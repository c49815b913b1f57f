/*
 * Runs a full, non-diff ingestion. Only the first query by ProcessingOrder is used, and the JSON
 * provider's data is fetched chunk by chunk. Each chunk goes to its own output writer through a
 * full-type file manager, and all writers feed one shared payload counter. One full-type
 * QueryResult is then published per output path, all carrying the same statistics. The progress
 * channel is completed whether the run succeeds or fails.
 */
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class JsonRestApiOperation : IIngestionOperation
{
    private readonly ILogger<JsonRestApiOperation> _logger;
    private readonly ProviderFactory _providerFactory;
    private readonly IOperationConfigurationProvider _configurationProvider;

    public JsonRestApiOperation(
        ILogger<JsonRestApiOperation> logger,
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
            // First throws when the input has no queries, and that exception still reaches the
            // finally block.
            var query = input.Queries.OrderBy(x => x.ProcessingOrder).Select(q => new QueryRequest(input, q, "")).First();
            var counter = new PayloadCounter();
            // The statistics writer shares this counter with every file writer in GetData, so its
            // figures come from the written chunks.
            var statistics = new StatisticsWriter(counter, diff: false);
            var infoManager = new FullTypeFileManager(_configurationProvider, input);
            var info = infoManager.GetFileInfo(query);
            var status = await GetData(input, info, progressWriter.Logger, counter);

            if (!status)
            {
                _logger.LogWarning("Ingestion {@DataSource}: Data from api is null", input.Identifier);
                return;
            }

            // No rows are passed to the statistics writer; it is only closed before its figures
            // are read.
            await statistics.Close();

            // Every output path becomes a separate QueryResult with the same message type and
            // statistics.
            foreach (var item in info.OutputPaths)
            {
                var (index, path) = item;
                await progressWriter.Channel.Writer.WriteAsync(
                    new QueryResult(query.
                        MessageType,
                        new[] { (index, path, Shared.Enums.IngestionDataType.Full) },
                        statistics.Get(0)));
            }

            return;
        }
        finally
        {
            progressWriter.Channel.Writer.Complete();
        }
    }

    private async Task<bool> GetData(
        IIngestionOperationInput input,
        FullTypeFileManager.FileInfo info,
        Shared.Logging.IIngestionLogger ingestionLogger,
        PayloadCounter counter)
    {
        var provider = _providerFactory.CreateProvider<IJsonProvider>(
            input.ProviderKey,
            new ProviderOptions(ingestionLogger)
            {
                OptionsProperties = input.ConnectionOptions,
                DefaultOptionsProperties = input.DefaultConnectionOptions,
                SettingsProperties = input.Settings,
                DefaultSettingsProperties = input.DefaultSettings
            });

        // Counts the chunks seen per result key to give each one a 1-based sequence number; keys
        // A, A, B give 1, 2, 1.
        Dictionary<string, int> resultIndexes = new();

        await foreach (var normalizedResult in provider.FetchData())
        {
            if (resultIndexes.TryGetValue(normalizedResult.Item1, out var value))
            {
                value++;
                resultIndexes[normalizedResult.Item1] = value;
            }
            else
            {
                value = 1;
                resultIndexes[normalizedResult.Item1] = value;
            }

            // A new writer is opened for each chunk and closed right after writing it, with the
            // per-key sequence number passed along.
            var fileWriter = OutputWriterFactory.CreateJsonOutputWriter(info, _configurationProvider.CompressionType, value, counter);
            await fileWriter.Write(normalizedResult.Item2);
            await fileWriter.Close();
        }

        return true;
    }
}
