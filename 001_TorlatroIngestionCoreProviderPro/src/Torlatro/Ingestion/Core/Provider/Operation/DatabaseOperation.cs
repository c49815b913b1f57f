/*
 * Runs one database ingestion job: it checks the requested format, builds a database provider from
 * the input's connection options and settings, groups the input's queries into per-database
 * collections, and runs them as either a full export or a diff export. Each query's rows stream
 * from the provider into a JSON-lite file writer and a statistics writer at the same time, and a
 * QueryResult with the output paths and statistics is written to the progress writer's channel.
 * All methods share the progress writer held in a field, so Run or UseProgressWriter must set it
 * before RunFull or RunDiff is called. Nested finally blocks close the provider, then dispose it,
 * then complete the channel, whatever the outcome.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Transformation;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class DatabaseOperation : IIngestionOperation
{
    private readonly ILogger<DatabaseOperation> _logger;
    private readonly IOperationConfigurationProvider _configurationProvider;
    private readonly ProviderFactory _providerFactory;
    private readonly SensitiveLoggingOptions _sensitiveLogging;
    /// <summary>
    /// Key looked up in each query's Options to find its list of transformations.
    /// </summary>
    private const string Transformations = "queryTransformations";
    /// <summary>
    /// Stays null until Run or UseProgressWriter assigns it, so RunFull and RunDiff fail if they
    /// are called before either one.
    /// </summary>
    private OperationProgressWriter _progressWriter = null!;

    public DatabaseOperation(ILogger<DatabaseOperation> logger, IOperationConfigurationProvider config, ProviderFactory providerFactory, SensitiveLoggingOptions sensitiveLogging)
    {
        _logger = logger;
        _providerFactory = providerFactory;
        _configurationProvider = config;
        _sensitiveLogging = sensitiveLogging;
    }

    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        _progressWriter = progressWriter;

        try
        {
            // SupportedFormats compares names case-insensitively. An unsupported format throws
            // before any provider exists, but the outer finally still completes the channel,
            // because the writer was already assigned above.
            if (!SupportedFormats.Contains(input.Format.Name))
            {
                _logger.LogError("{DataSource}: Format '{Format}' is not supported", input.Identifier, input.Format.Name);

                throw new IngestionException($"Format '{input.Format.Name}' is not supported");
            }

            var provider = _providerFactory.CreateProvider<IDbDataProvider>(input.ProviderKey, new ProviderOptions(_progressWriter.Logger)
            {
                OptionsProperties = input.ConnectionOptions,
                DefaultOptionsProperties = input.DefaultConnectionOptions,
                SettingsProperties = input.Settings,
                DefaultSettingsProperties = input.DefaultSettings
            });

            try
            {
                // Queries are built before the provider is opened, so a failure here only reaches
                // the dispose step and the channel-completion step.
                var queries = GetQueries(input, provider);

                // One options object is shared by every query in the run; RunQueries and
                // RunQueriesDiff swap in a new PayloadCounter for each query.
                var options = new OutputWriterOptions
                {
                    BatchSize = provider.Settings.BatchSize,
                    CompressionType = _configurationProvider.CompressionType,
                    ConvertBooleanToNumeric = provider.Settings.ConvertBooleanToNumeric
                };

                await provider.Open();

                try
                {
                    // A diff run returns right after RunDiff, and the return still passes through
                    // all three finally blocks.
                    if (input.Format == IngestionFormatType.Diff)
                    {
                        await RunDiff(provider, queries, input, options);

                        return;
                    }

                    if (input.Format == IngestionFormatType.Full)
                    {
                        await RunFull(provider, queries, input, options);
                    }
                }
                finally
                {
                    // The connection is closed before the provider is disposed.
                    await provider.Close();
                }
            }
            finally
            {
                await DisposeProviderAsync(provider);
            }
        }
        finally
        {
            // Completing the writer tells channel consumers that no more results will come, and it
            // runs on both success and failure.
            _progressWriter.Channel.Writer.Complete();
        }
    }

    /// <summary>
    /// DisposeAsync is preferred when the provider has it; if the provider has neither interface,
    /// nothing happens.
    /// </summary>
    private static async Task DisposeProviderAsync(IDbDataProvider provider)
    {
        if (provider is IAsyncDisposable ad)
        {
            await ad.DisposeAsync();
        }
        else if (provider is IDisposable d)
        {
            d.Dispose();
        }
    }

    /// <summary>
    /// Sorts queries by ProcessingOrder. When the provider iterates databases, master-only queries
    /// form a single "master" collection that does not switch database, and every other query is
    /// paired with each configured database and grouped by that database. For example, with query A
    /// master-only, queries B and C normal, and databases [db1, db2], the result is [master:{A},
    /// db1:{B,C}, db2:{B,C}]. The master collection always comes first, even when it is empty.
    /// Otherwise a single "_" collection holds every query, with a null source.
    /// </summary>
    internal static List<QueryRequestCollection> GetQueries(IIngestionOperationInput input, IDbDataProvider provider)
    {
        var queries = input.Queries.OrderBy(x => x.ProcessingOrder).ToList();

        if (provider.IterateDatabases)
        {
            var lookup = queries.ToLookup(x => x.IsScanMasterOnly());

            var masterQueries = new QueryRequestCollection(
                lookup[true].Select(x => new QueryRequest(input, x, "master")),
                "master", false);

            var queryRequests = lookup[false]
                .SelectMany(x => provider.Settings.Databases
                    .Select(d => new QueryRequest(input, x, d)))
                .GroupBy(x => x.Source)
                .Select(x => new QueryRequestCollection(x, x.Key, true));

            return [masterQueries, .. queryRequests];
        }

        return [new QueryRequestCollection(queries.Select(x => new QueryRequest(input, x, null)), "_", false)];
    }

    /// <summary>
    /// Sets the shared progress writer without going through Run, so RunFull and RunDiff can be
    /// called directly.
    /// </summary>
    internal void UseProgressWriter(OperationProgressWriter progressWriter)
    {
        _progressWriter = progressWriter;
    }

    internal async Task RunFull(IDbDataProvider provider, List<QueryRequestCollection> requestCollections, IIngestionOperationInput input, OutputWriterOptions options)
    {
        // A single file manager serves every collection, so the file info for all databases comes
        // from the same instance.
        var fileManager = new FullTypeFileManager(_configurationProvider, input);

        foreach (var collection in requestCollections)
        {
            // Only collections marked for switching change the database. The master collection
            // runs on whatever database the connection is currently using.
            if (collection.ChangeDatabase)
            {
                await provider.ChangeDatabase(collection.Source);
            }

            await RunQueries(provider, collection.QueryRequests, fileManager, options);
        }
    }

    internal async Task RunDiff(IDbDataProvider provider, List<QueryRequestCollection> requestCollections, IIngestionOperationInput input, OutputWriterOptions options)
    {
        // A single diff file manager spans all collections, so after the loop it can report
        // deleted info gathered across every database.
        var diffTypeFileManager = new DiffTypeFileManager(_configurationProvider, input);

        foreach (var collection in requestCollections)
        {
            if (collection.ChangeDatabase)
            {
                await provider.ChangeDatabase(collection.Source);
            }

            await RunQueriesDiff(provider, collection.QueryRequests, diffTypeFileManager, options);
        }

        //Manual handling of removed entities, as we are not iterating the rows
        var fileInfoCollection = diffTypeFileManager.GetDeletedInfo();

        // Each deleted-info entry gets a diff writer that is closed without any Write call. Its
        // message type is the key's text after the last '#', matched case-insensitively against
        // the first query with that type. An entry with no matching query produces no result.
        foreach (var info in fileInfoCollection)
        {
            var outputWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(info, options);

            await outputWriter.Close();

            var messageType = MessageTypeFromFileInfoKey(info.Key);

            var query = requestCollections
                .SelectMany(x => x.QueryRequests)
                .FirstOrDefault(x => x.MessageType.Equals(messageType, StringComparison.OrdinalIgnoreCase));

            if (query is not null)
            {
                // These results carry NoRowsScanned statistics because no rows were read for them.
                var outputPaths = info.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

                await _progressWriter.Channel.Writer
                    .WriteAsync(new QueryResult(query.MessageType, outputPaths.ToList(), QueryStatistics.NoRowsScanned));
            }
        }

        // UpdateInfoFiles is not called here. It is registered on the progress writer as a confirm
        // action.
        _progressWriter.AddConfirmAction(diffTypeFileManager.UpdateInfoFiles);
    }

    /// <summary>
    /// Skips queries whose text is blank or whitespace. For each query, a fresh PayloadCounter goes
    /// into the shared options before the file writer is created, so the file writer and the
    /// statistics writer count the same query.
    /// </summary>
    private async Task RunQueries(IDbDataProvider provider, IEnumerable<QueryRequest> queries, FullTypeFileManager fileManager, OutputWriterOptions options)
    {
        foreach (var query in queries.Where(x => !string.IsNullOrWhiteSpace(x.Query)))
        {
            using var logScope = _logger.BeginScope(new Dictionary<string, object>
            {
                ["MessageType"] = query.MessageType,
                ["Source"] = query.Source,
                ["QueryKey"] = query.Key
            });

            // Starts as the raw text so that, if scoping or a transformation throws, the error log
            // can still include text when sensitive logging is on.
            var queryText = query.Query;

            try
            {
                var payloadCounter = new PayloadCounter();
                options.PayloadCounter = payloadCounter;

                var statWriter = new StatisticsWriter(payloadCounter, true);

                queryText = ApplySchemaScope(query, provider);

                _logger.LogInformation(
                    "Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}",
                    query.Identifier, query.MessageType, query.Key, QueryTextRedactor.Describe(queryText, _sensitiveLogging.Enabled));

                var fileInfo = fileManager.GetFileInfo(query);

                var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(fileInfo, options);

                // Each row is written to both writers concurrently and both writes are awaited;
                // the metadata callback passes column metadata to the statistics writer.
                await provider.FetchQuery(queryText, async r =>
                {
                    await Task.WhenAll(fileWriter.Write(r), statWriter.Write(r));
                }, m => statWriter.AddQueryMetadata(m));

                // Both writers are closed before statistics are read, so the figures cover the
                // whole query.
                await Task.WhenAll(fileWriter.Close(), statWriter.Close());

                var statistics = statWriter.Get();

                // The "g" format gives a short TimeSpan, for example 1.5 seconds becomes
                // "0:00:01.5".
                await _progressWriter.Logger.Log(SeverityEnum.Information, IngestionLog.QueryCompleted(query.MessageType, query.Source, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g")));

                _logger.LogInformation(
                    "Data source {DataSource}: query finished {Database}, {MessageType}, {Count}, {Duration}",
                    query.Identifier, query.Source, query.MessageType, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g"));

                var outputPaths = fileInfo.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full));

                await _progressWriter.Channel.Writer
                    .WriteAsync(new QueryResult(query.MessageType, outputPaths.ToList(), statWriter.Get()));
            }
            catch (Exception e)
            {
                // The query text is attached only when sensitive logging is enabled. Rethrowing
                // stops the remaining queries and collections, and Run's finally blocks take over.
                await _progressWriter.Logger.Log(SeverityEnum.Error,
                    IngestionLog.QueryFailed(e, query.MessageType, query.Source, query.Key,
                        _sensitiveLogging.Enabled ? queryText : null));
                throw;
            }
        }
    }

    /// <summary>
    /// Works like RunQueries, but uses the diff writer and reports both added and deleted paths for
    /// each query.
    /// </summary>
    private async Task RunQueriesDiff(IDbDataProvider provider, IEnumerable<QueryRequest> queries, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options)
    {
        foreach (var query in queries.Where(x => !string.IsNullOrWhiteSpace(x.Query)))
        {
            using var logScope = _logger.BeginScope(new Dictionary<string, object>
            {
                ["MessageType"] = query.MessageType,
                ["Source"] = query.Source,
                ["QueryKey"] = query.Key
            });

            var queryText = query.Query;

            try
            {
                var payloadCounter = new PayloadCounter();
                options.PayloadCounter = payloadCounter;

                var statWriter = new StatisticsWriter(payloadCounter, true);

                queryText = ApplySchemaScope(query, provider);

                _logger.LogInformation(
                    "Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}",
                    query.Identifier, query.MessageType, query.Key, QueryTextRedactor.Describe(queryText, _sensitiveLogging.Enabled));

                var fileInfo = diffTypeFileManager.GetFileInfo(query);

                var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, options);

                await provider.FetchQuery(queryText, async r =>
                {
                    await Task.WhenAll(fileWriter.Write(r), statWriter.Write(r));
                }, m => statWriter.AddQueryMetadata(m));

                await Task.WhenAll(fileWriter.Close(), statWriter.Close());

                // Diff counters are copied only when the writer is the JSON-lite diff writer, and
                // only after it has been closed.
                if (fileWriter is JsonLiteDiffRowOutputWriter jsonLiteOutputWriter)
                {
                    statWriter.AddDiffCounters(jsonLiteOutputWriter.Counters);
                }

                var stats = statWriter.Get();

                await _progressWriter.Logger.Log(SeverityEnum.Information, IngestionLog.QueryCompleted(query.MessageType, query.Source, statWriter.RowCount, (stats.EndTime - stats.StartTime).ToString("g")));

                var insertEntries = fileInfo.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
                var deletedEntries = fileInfo.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

                // Added entries are listed before deleted entries in the result.
                await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType, insertEntries.Concat(deletedEntries).ToList(), stats));

                _logger.LogInformation(
                    "Data source {DataSource}: Query finished {Database}, {MessageType}, {Count}",
                    query.Identifier, query.Source, query.MessageType, statWriter.RowCount);
            }
            catch (Exception e)
            {
                await _progressWriter.Logger.Log(SeverityEnum.Error,
                    IngestionLog.QueryFailed(e, query.MessageType, query.Source, query.Key,
                        _sensitiveLogging.Enabled ? queryText : null));
                throw;
            }
        }
    }

    /// <summary>
    /// Holds the Full and Diff format names, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> SupportedFormats =
        new(StringComparer.OrdinalIgnoreCase) { IngestionFormatType.Full.Name, IngestionFormatType.Diff.Name };

    /// <summary>
    /// Yields one new array per row, sized to FieldCount. Database nulls stay as null array slots
    /// rather than DBNull.
    /// </summary>
    private static async IAsyncEnumerable<object[]> EnumerateReader(DbDataReader reader)
    {
        while (await reader.ReadAsync())
        {
            var yarr = new object[reader.FieldCount];

            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                var value = reader.GetValue(i);

                yarr[i] = value;
            }

            yield return yarr;
        }
    }

    /// <summary>
    /// Produces one entry per column with its zero-based ordinal, name, CLR type and database type
    /// name. ToList reads them right away, while the reader is still on the current result.
    /// </summary>
    private static IReadOnlyCollection<JsonMetadataColumn> GetMetadataColumns(IDataRecord reader)
    {
        return Enumerable.Range(0, reader.FieldCount).Select(i => new JsonMetadataColumn
        {
            ColumnId = i,
            ColumnName = reader.GetName(i),
            Type = reader.GetFieldType(i),
            DbDataTypeName = reader.GetDataTypeName(i)
        }).ToList();
    }

    /// <summary>
    /// Transformations run first and scoping second, so a scope provider sees the transformed SQL.
    /// Providers without IQueryScopeProvider get the transformed text unchanged.
    /// </summary>
    internal static string ApplySchemaScope(QueryRequest request, IDbDataProvider provider)
    {
        var transformed = ProcessTransformation(request, provider);

        return provider is IQueryScopeProvider scoper
            ? scoper.ScopeQuery(transformed, request.Source)
            : transformed;
    }

    /// <summary>
    /// Applies the query's ordered transformation loop (queryTransformations) to the SQL.
    /// </summary>
    public static string ProcessTransformation(QueryRequest request, IDbDataProvider provider)
    {
        // Returns the original text when the option is missing, deserializes to null, or holds an
        // empty list. Otherwise the transformations are applied in list order, each one receiving
        // the previous output.
        var query = request.Query;

        if (!request.Options.TryGetValue(Transformations, out var transformationsRaw))
        {
            return query;
        }

        // Round-trips the raw option value through a JToken so the custom serializer can build
        // concrete transformation instances.
        var transformations = JToken.FromObject(transformationsRaw)
            .ToObject<List<IQueryTransformation>>(QueryTransformationSerializer.Create());

        if (transformations is null || transformations.Count == 0)
        {
            return query;
        }

        // A single value reader, built from the provider settings and the request, is shared by
        // every transformation.
        var context = new TransformationValueReader(provider.Settings, request);

        foreach (var transformation in transformations)
        {
            query = transformation.Handle(query, context);
        }

        return query;
    }

    /// <summary>
    /// Returns the text after the last '#'. For example, "db1#orders" gives "orders". A key without
    /// '#' gives -1 + 1 = 0, so the whole key is returned, and a key ending in '#' gives an empty
    /// string.
    /// </summary>
    internal static string MessageTypeFromFileInfoKey(string key)
    {
        var start = key.LastIndexOf('#') + 1;

        return key.Substring(start);
    }
}
