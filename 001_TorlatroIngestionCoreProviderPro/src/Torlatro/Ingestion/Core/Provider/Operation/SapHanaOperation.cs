/*
 * Runs SAP HANA ingestion queries and streams each result set into JSON-lite output files. Run
 * checks the format, builds provider options and opens the provider, then sends every non-blank
 * query down either the full or the diff path. Each row goes to a file writer and a statistics
 * writer at the same time, and one QueryResult per query is posted to the progress channel. The
 * diff path also posts results for deleted-file info and registers an info-file update callback.
 * The progress writer is kept in a field set by Run, and the channel is completed when Run ends,
 * whether it succeeds or fails.
 */
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class SapHanaOperation : IIngestionOperation
{
    /// <summary>
    /// Format names are matched ignoring case, so "full" and "FULL" both pass. Any other name fails
    /// before a provider is created.
    /// </summary>
    private static readonly HashSet<string> SupportedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        IngestionFormatType.Full.Name,
        IngestionFormatType.Diff.Name
    };

    private readonly ILogger<SapHanaOperation> _logger;
    private readonly IOperationConfigurationProvider _configurationProvider;
    private readonly ProviderFactory _providerFactory;
    private readonly SensitiveLoggingOptions _sensitiveLogging;
    /// <summary>
    /// Each Run call assigns this field. RunDiff and both query loops read it, so they depend on
    /// Run having set it first.
    /// </summary>
    private OperationProgressWriter _progressWriter;

    public SapHanaOperation(
        ILogger<SapHanaOperation> logger,
        IOperationConfigurationProvider config,
        ProviderFactory providerFactory,
        SensitiveLoggingOptions sensitiveLogging
    )
    {
        _logger = logger;
        _providerFactory = providerFactory;
        _configurationProvider = config;
        _sensitiveLogging = sensitiveLogging;
    }

    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        _progressWriter = progressWriter;

        // The outer finally completes the channel writer on success and on any exception, so a
        // reader of the channel always sees the end of the stream while the exception still
        // propagates.
        try
        {
            if (!SupportedFormats.Contains(input.Format.Name))
            {
                _logger.LogError("{DataSource}: Format '{Format}' is not supported", input.Identifier, input.Format.Name);
                throw new IngestionException($"Format '{input.Format.Name}' is not supported");
            }

            var options = new ProviderOptions(_progressWriter.Logger)
            {
                OptionsProperties = input.ConnectionOptions,
                DefaultOptionsProperties = input.DefaultConnectionOptions,
                SettingsProperties = input.Settings,
                DefaultSettingsProperties = input.DefaultSettings
            };

            // Batch size and boolean conversion come from the created provider's settings, so the
            // provider has to exist before the writer options can be built.
            var provider = _providerFactory.CreateProvider<SapHanaProvider>(input.ProviderKey, options);

            var ingestionOptions = new OutputWriterOptions
            {
                BatchSize = provider.Settings.BatchSize,
                CompressionType = _configurationProvider.CompressionType,
                ConvertBooleanToNumeric = provider.Settings.ConvertBooleanToNumeric
            };

            // Open sits outside the inner try, so if Open throws, Close is skipped but the channel
            // is still completed by the outer finally.
            await provider.Open();
            try
            {
                // This is a lazy Select, so new QueryRequest objects are built on every
                // enumeration. RunDiff enumerates it once for the query loop and again for each
                // deleted info.
                var queries = input.Queries
                    .Select(x => new QueryRequest(input, x, "master"));

                if (input.Format == IngestionFormatType.Diff)
                {
                    await RunDiff(provider, queries, input, ingestionOptions);
                }
                else if (input.Format == IngestionFormatType.Full)
                {
                    await RunFull(provider, queries, input, ingestionOptions);
                }
            }
            finally
            {
                // Close runs even when a query throws.
                provider.Close();
            }
        }
        finally
        {
            _progressWriter.Channel.Writer.Complete();
        }
    }

    private async Task RunDiff(
        SapHanaProvider provider,
        IEnumerable<QueryRequest> queries,
        IIngestionOperationInput input,
        OutputWriterOptions options
    )
    {
        // One file manager serves every query in this run, so the deleted info it returns
        // afterwards reflects all queries that ran.
        var fileManager = new DiffTypeFileManager(_configurationProvider, input);
        await RunQueriesDiff(provider, queries, fileManager, options);

        var deleted = fileManager.GetDeletedInfo();

        foreach (var info in deleted)
        {
            // A diff writer is created and closed for each deleted info without any rows being
            // written to it.
            var writer = OutputWriterFactory.CreateJsonLiteDiffWriter(info, options);
            await writer.Close();
            // The message type is the text after the last '#', so a key of "x#y#Orders" gives
            // "Orders". A key with no '#' gives index -1 + 1 = 0, which keeps the whole key.
            var messageType = info.Key[(info.Key.LastIndexOf("#", System.StringComparison.Ordinal) + 1)..];

            // The match ignores case. If no query has this message type, no result is posted for
            // this info.
            var request = queries.Select(x => x).FirstOrDefault(x => x.MessageType.Equals(messageType, System.StringComparison.OrdinalIgnoreCase));

            if (request != null)
            {
                var values = info.DiffDeletedPaths
                    .Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

                // NoRowsScanned is used because no query ran to produce these deletions.
                await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(request.MessageType, values.ToList(), QueryStatistics.NoRowsScanned));
            }
        }

        // UpdateInfoFiles is passed as a callback rather than called here.
        _progressWriter.AddConfirmAction(fileManager.UpdateInfoFiles);
    }

    private async Task RunFull(
        SapHanaProvider provider,
        IEnumerable<QueryRequest> queries,
        IIngestionOperationInput input,
        OutputWriterOptions options
    )
    {
        var fileManager = new FullTypeFileManager(_configurationProvider, input);
        await RunQueriesFull(provider, queries, fileManager, options);
    }

    private async Task RunQueriesFull(
        SapHanaProvider provider,
        IEnumerable<QueryRequest> queries,
        FullTypeFileManager fileManager,
        OutputWriterOptions options)
    {
        // Blank or whitespace-only queries are skipped without posting any result.
        foreach (var query in queries.Where(x => !string.IsNullOrWhiteSpace(x.Query)))
        {
            // The logging scope is disposed at the end of each iteration, so every query's log
            // entries carry only its own message type, source and key.
            using var _ = _logger.BeginScope(new Dictionary<string, object>
            {
                ["MessageType"] = query.MessageType,
                ["Source"] = query.Source,
                ["QueryKey"] = query.Key
            });
            try
            {
                // Initialize the statistics
                var payloadCounter = new PayloadCounter();
                // The same options object is shared by all queries. Replacing the counter here,
                // before the file writer is created, gives each query its own payload count.
                options.PayloadCounter = payloadCounter;
                var statWriter = new StatisticsWriter(payloadCounter, true);

                // Execute the query
                var commandText = provider.ProcessTransformation(query);
                _logger.LogInformation("Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}", query.Identifier, query.MessageType, query.Key, QueryTextRedactor.Describe(commandText, _sensitiveLogging.Enabled));
                // The reader is disposed at the end of each iteration, including when writing
                // throws.
                await using var dataReader = await provider.GetReader(commandText!);

                // Column metadata is read from the reader's schema before any row is read.
                var metadataColumns = GetMetadataColumns(dataReader);
                statWriter.AddQueryMetadata(metadataColumns);

                // Write to the file
                var info = fileManager.GetFileInfo(query);
                var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(info, options);

                await foreach (var rowElements in EnumerateReader(dataReader))
                {
                    // Both writers receive the same row array at the same time, and the next row
                    // is not read until both have finished.
                    await Task.WhenAll(
                        fileWriter.Write(rowElements),
                        statWriter.Write(rowElements)
                    );
                }

                await Task.WhenAll(
                    fileWriter.Close(),
                    statWriter.Close()
                );

                // Add diff counters, if needed
                if (fileWriter is JsonLiteDiffRowOutputWriter diffFileWriter)
                {
                    statWriter.AddDiffCounters(diffFileWriter.Counters);
                }

                // Create result
                var statistics = statWriter.Get();

                // The duration uses TimeSpan's "g" format, so 65.5 seconds prints as "0:01:05.5".
                await _progressWriter.Logger.Log(
                    SeverityEnum.Information,
                    IngestionLog.QueryCompleted(query.MessageType, query.Source, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g")));

                _logger.LogInformation("Data source {DataSource}: query finished {Database}, {MessageType}, {Count}, {Duration}", query.Identifier, query.Source, query.MessageType, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g"));

                // One tuple is posted for each output path, all tagged Full, and Get is called a
                // second time for the statistics.
                await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType, info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(), statWriter.Get())
                );
            }
            catch (System.Exception ex)
            {
                // The query text goes into the progress log only when sensitive logging is
                // enabled.
                await _progressWriter.Logger.Log(
                    SeverityEnum.Error,
                    IngestionLog.QueryFailed(ex, query.MessageType, query.Source, query.Key, _sensitiveLogging.Enabled ? query.Query : null));
                // Rethrowing stops the remaining queries. Run's finally blocks then close the
                // provider and complete the channel.
                throw;
            }
        }
    }

    private async Task RunQueriesDiff(
        SapHanaProvider provider,
        IEnumerable<QueryRequest> queries,
        DiffTypeFileManager diffTypeFileManager,
        OutputWriterOptions options
    )
    {
        foreach (var query in queries.Where(x => !string.IsNullOrWhiteSpace(x.Query)))
        {
            using var _ = _logger.BeginScope(new Dictionary<string, object>
            {
                ["MessageType"] = query.MessageType,
                ["Source"] = query.Source,
                ["QueryKey"] = query.Key
            });
            try
            {
                var payloadCounter = new PayloadCounter();

                // As in the full path, a fresh counter is assigned before the diff writer is built
                // from these shared options.
                options.PayloadCounter = payloadCounter;

                var statWriter = new StatisticsWriter(payloadCounter, true);

                var commandText = provider.ProcessTransformation(query);
                _logger.LogInformation("Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}", query.Identifier, query.MessageType, query.Key, QueryTextRedactor.Describe(commandText, _sensitiveLogging.Enabled));
                await using var reader = await provider.GetReader(commandText!);

                var metadataColumns = GetMetadataColumns(reader);
                statWriter.AddQueryMetadata(metadataColumns);

                var fileInfo = diffTypeFileManager.GetFileInfo(query);
                // Unlike the full path, the writer here comes from the diff factory, so the type
                // test below can pick up its added and deleted counters.
                var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, options);

                await foreach (var rowElements in EnumerateReader(reader))
                {
                    await Task.WhenAll(
                        fileWriter.Write(rowElements),
                        statWriter.Write(rowElements)
                    );
                }

                await Task.WhenAll(
                    fileWriter.Close(),
                    statWriter.Close()
                );

                if (fileWriter is JsonLiteDiffRowOutputWriter diffFileWriter)
                {
                    statWriter.AddDiffCounters(diffFileWriter.Counters);
                }

                var stats = statWriter.Get();

                await _progressWriter.Logger.Log(
                    SeverityEnum.Information,
                    IngestionLog.QueryCompleted(query.MessageType, query.Source, statWriter.RowCount, (stats.EndTime - stats.StartTime).ToString("g")));

                // Added and deleted paths are merged into a single result for this query, with
                // added entries listed first.
                var added = fileInfo
                    .DiffAddedPaths
                    .Select(x => (x.Item1, x.Item2, IngestionDataType.Added));

                var deleted = fileInfo
                    .DiffDeletedPaths
                    .Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

                await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType,
                    added.Concat(deleted).ToList(),
                    stats));

                // Unlike the full path, this log entry omits the duration.
                _logger.LogInformation("Data source {DataSource}: Query finished {Database}, {MessageType}, {Count}", query.Identifier, query.Source, query.MessageType, statWriter.RowCount);
            }
            catch (System.Exception ex)
            {
                await _progressWriter.Logger.Log(
                    SeverityEnum.Error,
                    IngestionLog.QueryFailed(ex, query.MessageType, query.Source, query.Key, _sensitiveLogging.Enabled ? query.Query : null));
                // Rethrowing ends the diff loop, so RunDiff never reaches the deleted-info step or
                // registers the info-file update.
                throw;
            }
        }
    }

    /// <summary>
    /// Returns one entry per column in ordinal order, with ColumnId equal to the ordinal. Columns
    /// 0..2 give ids 0, 1 and 2.
    /// </summary>
    private static IReadOnlyCollection<JsonMetadataColumn> GetMetadataColumns(IDataRecord reader)
    {
        // ToList forces the projection to run right away while the reader is open, rather than
        // leaving it lazy.
        var columns = Enumerable.Range(0, reader.FieldCount)
        .Select(i => new JsonMetadataColumn()
            {
                ColumnId = i,
                ColumnName = reader.GetName(i),
                Type = reader.GetFieldType(i),
                DbDataTypeName = reader.GetDataTypeName(i)
            })
            .ToList();
        return columns;
    }

    /// <summary>
    /// Yields one array per row until ReadAsync returns false. An empty result set yields nothing.
    /// </summary>
    private static async System.Collections.Generic.IAsyncEnumerable<object[]> EnumerateReader(DbDataReader reader)
    {
        while (await reader.ReadAsync())
        {
#pragma warning disable SP0002
            // A new array is made for each row, so a yielded row is not overwritten by the next
            // read.
            var elements = new object[reader.FieldCount];

            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Database nulls are left as null in the array. A three-column row whose middle
                // value is NULL yields [v0, null, v2].
                if (!reader.IsDBNull(i))
                {
                    var rowElement = reader.GetValue(i);

                    elements[i] = rowElement;
                }
            }
#pragma warning restore SP0002
            yield return elements;
        }
    }
}
