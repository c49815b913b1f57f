/*
 * Runs a diff-style ingestion: a JSON-lite provider fetches API data into files, each query's
 * result file is streamed row by row into a diff writer and a statistics writer, and per-query
 * results are published on the progress channel. Run builds the provider and the shared writer
 * options, then RunDiff does the work, and the channel writer is completed whatever happens.
 * DiffTypeFileManager supplies output paths and tracks saved and deleted files, and its info-file
 * update is deferred as a confirm action. Result files are parsed lazily as a top-level JSON array
 * through the reader extensions.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


// ReSharper disable ConvertIfStatementToReturnStatement
// ReSharper disable ReturnTypeCanBeEnumerable.Local
// ReSharper disable EntityFramework.UnsupportedServerSideFunctionCall
// ReSharper disable AssignNullToNotNullAttribute
#pragma warning disable CS8625
namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class FileRestApiDataOperation : IIngestionOperation
{
    private readonly ILogger<FileRestApiDataOperation> _logger;
    private readonly ProviderFactory _providerFactory;
    private readonly IOperationConfigurationProvider _configurationProvider;

    public FileRestApiDataOperation(
        ILogger<FileRestApiDataOperation> logger,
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
            var provider = _providerFactory.CreateProvider<IJsonLiteProvider>(input.ProviderKey, new ProviderOptions(progressWriter.Logger)
            {
                OptionsProperties = input.ConnectionOptions,
                DefaultOptionsProperties = input.DefaultConnectionOptions,
                SettingsProperties = input.Settings,
                DefaultSettingsProperties = input.DefaultSettings
                
            });

            // One options instance is shared by every writer made in RunDiff; a provider BatchSize
            // of -5 or 0 ends up as 0, while 200 stays 200.
            var options = new OutputWriterOptions
            {
                CompressionType = _configurationProvider.CompressionType,
                SimpleMapping = true,
                BatchSize = provider.BatchSize > 0 ? provider.BatchSize : 0
            };
            // Queries are processed in ascending ProcessingOrder, and the ordered list is
            // materialized once so RunDiff can count and reuse it.
            var queriesInput = input.Queries.OrderBy(x => x.ProcessingOrder).Select(q => new QueryRequest(input, q)).ToList();
            
            await RunDiff(provider, queriesInput, input, progressWriter, options);
        }
        finally
        {
            // Completing the channel in finally lets readers of progressWriter.Channel stop even
            // when provider creation or the diff throws.
            progressWriter.Channel.Writer.Complete();
        }
    }

    private async Task RunDiff(IJsonLiteProvider provider, IReadOnlyCollection<QueryRequest> queriesInput, IIngestionOperationInput input, OperationProgressWriter progressWriter, OutputWriterOptions options)
    {
        // The file manager decides output paths and remembers what was saved or deleted; it is
        // queried again after all queries are written.
        var diffTypeFileManager = new DiffTypeFileManager(_configurationProvider, input);
        // Fetched results are written under the ingestion folder, and each carries a MessageType
        // and the FilePath of its JSON array.
        var results = await provider.FetchDataFromApis(diffTypeFileManager.IngestionFolderPath);
        // The largest provider unit size among the results feeds the statistics of every query.
        var providerUnitBytes = ProviderUnitSize.LargestOf(results);

        IReadOnlyCollection<QueryRequest> queries;
        // With no configured queries in extract-only mode, one query is synthesized per fetched
        // result, and its ProcessingOrder is the result's index (0, 1, 2...).
        if (queriesInput.Count == 0 && _configurationProvider.ExtractOnly)
        {
            queries = results.Select((r, i) => new QueryRequest(input, new IngestionQueryVm { MessageType = r.MessageType, ProcessingOrder = i })).ToList();
        }
        else
        {
            queries = queriesInput;
        }

        var statistics = new Dictionary<string, QueryStatistics>(queries.Count);
        foreach (var query in queries)
        {
            try
            {
                // Results are matched to queries by MessageType, and only the first match is used.
                var result = results.FirstOrDefault(x => x.MessageType == query.MessageType);
                // A blank MessageType on the match means nothing usable was fetched, so the query
                // is skipped with a warning and gets no statistics entry.
                if (string.IsNullOrWhiteSpace(result.MessageType))
                {
                    _logger.LogWarning("Message type '{Key}' has no result", query.MessageType);
                    continue;
                }
                
                // Each query gets its own counter, set on the shared options before the diff
                // writer is created from them.
                var counter = new PayloadCounter();
                options.PayloadCounter = counter;
                var statisticsWriter = new StatisticsWriter(counter, true);
                var filePath = diffTypeFileManager.GetFileInfo(query);
                var diffWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(filePath, options);
                
                // Rows stream lazily from the result file; each row goes to both writers
                // concurrently, and both finish before the next row is read.
                foreach (var row in EnumerateResult(result.FilePath))
                {
                    await Task.WhenAll(diffWriter.Write(row), statisticsWriter.Write(row));
                }
                
                // Both writers are closed before diff counters and statistics are read from them.
                await Task.WhenAll(diffWriter.Close(), statisticsWriter.Close());
                
                // Diff counters are merged only when the writer is the row-level diff writer type.
                if (diffWriter is JsonLiteDiffRowOutputWriter jsonLiteDiffRowOutputWriter)
                {
                    statisticsWriter.AddDiffCounters(jsonLiteDiffRowOutputWriter.Counters);
                }

                // Add throws on a repeated MessageType, which the catch below logs and rethrows.
                statistics.Add(query.MessageType, statisticsWriter.Get(providerUnitBytes));
            }
            catch (Exception ex)
            {
                // Any failure is logged with the query key and rethrown, so the remaining queries
                // are not processed.
                _logger.LogWarning(ex, "Query error {Key}: {Query}", query.Key, query.MessageType);
                throw;
            }
        }
        
        // Each deleted entry gets a writer created from the shared options and closed without
        // writing any rows.
        var deletedResults = diffTypeFileManager.GetDeletedInfo();
        foreach (var deleted in deletedResults)
        {
            var diffWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(deleted, options);
            
            await diffWriter.Close();
        }
        
        // Saved files are matched back to queries by Key. The statistics lookup needs the query's
        // message type to have been recorded above; otherwise the indexer throws
        // KeyNotFoundException.
        foreach (var info in diffTypeFileManager.GetSavedFileInfo())
        {
            var query = queries.FirstOrDefault(x => x.Key == info.Key);
            if (query is not null)
            {
                var statisticInfo = statistics[query.MessageType];
                // Added paths come first, then deleted paths, each tagged with its
                // IngestionDataType.
                var diff1 = info.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
                var diff2 = info.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));
                await progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType, diff1.Concat(diff2).ToList(), statisticInfo));
            }
        }
        
        if (!_configurationProvider.ExtractOnly)
        {
            // In extract-only mode the info files are not updated; otherwise the update is handed
            // to the progress writer as a confirm action instead of running now.
            progressWriter.AddConfirmAction(diffTypeFileManager.UpdateInfoFiles);
        }
    }
    
    /// <summary>
    /// This is a lazy iterator, so the file stays open until enumeration ends or is disposed. Each
    /// array element is converted to object[], and elements that convert to null, such as a JSON
    /// null, are skipped.
    /// </summary>
    private static IEnumerable<object[]> EnumerateResult(string filePath)
    {
        using var fileStream = File.OpenRead(filePath);
        using var reader = new JsonTextReader(new StreamReader(fileStream));
        var settings = new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Ignore };
        var serializer = JsonSerializer.CreateDefault();
        foreach (JToken token in LoadEnumerable(reader, settings))
        {
            var row = token.ToObject<object[]>(serializer);
            if (row is not null)
            {
                yield return row;
            }
        }
    }

    #region schema json parser

    /// <summary>
    /// Blank input yields an empty list; otherwise each field becomes a column whose ColumnId is
    /// its zero-based position.
    /// </summary>
    private static IReadOnlyCollection<JsonMetadataColumn> GetMetadata(string fields)
    {
        if (String.IsNullOrWhiteSpace(fields))
        {
            return [];
        }
        
        FileRestApiDataOperation.Field[] arr = JsonConvert.DeserializeObject<FileRestApiDataOperation.Field[]>(fields);
        return arr.Select((x, i) => new JsonMetadataColumn
        {
            ColumnId = i,
            ColumnName = x.Key,
            DbDataTypeName = x.DatabaseDataType,
            Type = x.GetNetType()
        }).ToList();
    }

    private sealed class Field
    {
        /// <summary>
        /// Order matters, because GetNetType takes the first entry whose name is a case-insensitive
        /// substring of the database type.
        /// </summary>
        private static readonly (string DbType, Type NetType)[] TypeMapping =
        [
            ("varchar", typeof(string)),
            ("bit", typeof(bool)),
            ("int", typeof(int)),
            ("datetime", typeof(DateTime)),
            ("decimal", typeof(decimal)),
            ("numeric", typeof(decimal)),
            ("float", typeof(double))
        ];

        public string? Key { get; set; }
        public string? DatabaseDataType { get; set; }

        /// <summary>
        /// Because of substring matching, 'nvarchar(50)' maps to string, 'bigint' to int and
        /// 'decimal(18,2)' to decimal; a null or unmatched type falls back to string.
        /// </summary>
        public Type GetNetType() =>
            TypeMapping.Where(x => DatabaseDataType?.Contains(x.DbType, StringComparison.OrdinalIgnoreCase) == true)
                .Select(x => x.NetType)
                .FirstOrDefault() ?? typeof(string);
    }

    #endregion
    
    private static IEnumerable<JToken> LoadEnumerable(JsonReader reader, JsonLoadSettings? settings = null)
    {
        // The stream must begin, after any comments, with an array start, or a
        // JsonSerializationException is thrown.
        reader.MoveToContentAndAssertAsync().AssertTokenType(JsonToken.StartArray);
        while (reader.ReadToContentAndAssert().TokenType != JsonToken.EndArray)
        {
            // JToken.Load consumes one whole element and leaves the reader on its last token, so
            // the loop's next read reaches the following element or the array end.
            yield return Newtonsoft.Json.Linq.JToken.Load(reader, settings);
        }
    }
}
