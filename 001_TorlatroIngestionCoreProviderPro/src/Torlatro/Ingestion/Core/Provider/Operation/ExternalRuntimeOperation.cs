/*
 * Downloads a zipped result set from file storage for one ingestion run, unpacks it and
 * republishes the results it describes. Run calls DownloadAndExtract, which streams the archive
 * into a size-capped temporary file, extracts it with bounded limits into a freshly recreated
 * per-run folder and reads its _metadata.json. Each metadata entry is then matched to an input
 * query and sent to the progress channel. SetFileSource must be called before Run, because the
 * download and the deferred delete both read _file and _container.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class ExternalRuntimeOperation : IIngestionOperation
{
    private readonly IFileServiceClient _fileServiceClient;
    private readonly IOperationConfigurationProvider _configurationProvider;
    private readonly DecompressionLimits _limits;
    private readonly ILogger<ExternalRuntimeOperation> _logger;
    private string _file = null!;
    private string _container = null!;

    public ExternalRuntimeOperation(IFileServiceClient fileServiceClient, IOperationConfigurationProvider configurationProvider,
        DecompressionLimits limits, ILogger<ExternalRuntimeOperation> logger)
    {
        _fileServiceClient = fileServiceClient;
        _configurationProvider = configurationProvider;
        _limits = limits;
        _logger = logger;
    }

    internal void SetFileSource(string file, string container)
    {
        _file = file;
        _container = container;
    }

    public IngestionFormatType DefaultFormatType => IngestionFormatType.None;

    public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
    {
        try
        {
            var (directoryPath, metadata) = await DownloadAndExtract(input);

            foreach (var query in metadata.Queries)
            {
                // Matching ignores case, and when several input queries share a message type the
                // first one is used.
                var q = input.Queries.FirstOrDefault(x => string.Equals(x.MessageType, query.MessageType, StringComparison.OrdinalIgnoreCase));

                // An unmatched metadata entry stops the run: results already written stay in the
                // channel and the archive delete is never registered.
                if (q is null)
                    throw new ApplicationException($"Message type '{query.MessageType} not found");

                // Each stored file name is resolved through PathContainment against this run's
                // extraction folder, and the data type is rebuilt from its stored name.
                await progressWriter.Channel.Writer.WriteAsync(new QueryResult(q.MessageType,
                        query.Results.Select(x => (x.BatchPosition, PathContainment.ResolveFileName(directoryPath, x.FileName),
                            IngestionDataType.FromName(x.IngestionDataType, true))).ToList(),
                        query.Statistics),
                    CancellationToken.None);
            }

            // The source archive is deleted only when the confirm action runs, so a failed run
            // leaves it in storage.
            progressWriter.AddConfirmAction(() => _fileServiceClient.DeleteAsync(_file, _container));
        }
        finally
        {
            // The channel is completed on every outcome, so its reader stops even when the
            // download, extraction or matching throws.
            progressWriter.Channel.Writer.Complete();
        }
    }
    
    public sealed class Metadata
    {
        private readonly List<MessageTypeMetadata> _queries = [];

        public ExternalLoadConfiguration.IngestionDataSource DataSource { get; init; }

        public IReadOnlyCollection<MessageTypeMetadata> Queries => _queries;

        /// <summary>
        /// Only the file name of each path is kept, so "work/Ingestion#7/orders.json" becomes
        /// "orders.json", which Run later resolves inside the folder it extracted into.
        /// </summary>
        public void AddQueryMetadata(QueryResult result)
        {
            _queries.Add(new MessageTypeMetadata
            {
                MessageType = result.MessageType,
                Statistics = result.QueryStatistics,
                Results = result.Paths.Select(x => new MessageTypeMetadata.MessageTypeResult
                {
                    BatchPosition = x.RunId,
                    FileName = Path.GetFileName(x.Path),
                    IngestionDataType = x.DataType.Name
                }).ToList()
            });
        }

        public sealed class MessageTypeMetadata
        {
            public string MessageType { get; set; }

            public QueryStatistics Statistics { get; set; }

            public IReadOnlyCollection<MessageTypeResult> Results { get; set; }

            public sealed class MessageTypeResult
            {
                public string FileName { get; set; }

                public int BatchPosition { get; set; }
                
                public string IngestionDataType { get; set; }
            }
        }
    }

    private Metadata GetMetadata(string directoryPath)
    {
        var metadataFile = Path.Combine(directoryPath, "_metadata.json");
        // The size check runs before the file is opened, so an oversized metadata file is never
        // read.
        FileSizeGuard.EnsureWithinLimit(metadataFile, _limits.MaxMetadataBytes, nameof(_limits.MaxMetadataBytes));
        using var reader = new StreamReader(File.OpenRead(metadataFile), System.Text.Encoding.UTF8);
        // This is the Newtonsoft serializer, not System.Text.Json, and it reads the stream
        // directly rather than loading it into a string.
        return JsonSerializer.CreateDefault().Deserialize<Metadata>(new JsonTextReader(reader))!;
    }

    private string CreateIngestionDirectory(IIngestionOperationInput input)
    {
        // The folder is keyed by run key, so a retry of the same run reuses this path and first
        // removes the earlier contents.
        var directoryPath = Path.Combine(_configurationProvider.WorkingFolder, input.GetFolderPath(), $"Ingestion#{input.IngestionRunKey}");

        if (Directory.Exists(directoryPath))
            Directory.Delete(directoryPath, true);

        Directory.CreateDirectory(directoryPath);
        return directoryPath;
    }

    private async Task<(string DirectoryPath, Metadata Metadata)> DownloadAndExtract(IIngestionOperationInput input)
    {
        var tempArchive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        try
        {
            // The wrapper caps the bytes written. Closing it at the end of this block flushes the
            // temporary file before extraction reads it.
            await using (var archiveStream = new SizeLimitedWriteStream(File.Create(tempArchive), _limits.MaxArchiveBytes,
                                    _file, nameof(_limits.MaxArchiveBytes)))
                await _fileServiceClient.DownloadToAsync(_file, _container, archiveStream);

            var ingestionDirectory = CreateIngestionDirectory(input);

            try
            {
                var extraction = await BoundedZipExtractor.ExtractAsync(tempArchive, ingestionDirectory, _limits);

                _logger.LogInformation("External archive for run {IngestionRunKey} extracted: {Entries} entries, {Bytes} bytes",
                    input.IngestionRunKey, extraction.Entries, extraction.TotalBytes);

                var metadata = GetMetadata(ingestionDirectory);
                return (ingestionDirectory, metadata);
            }
            catch
            {
                try
                {
                    Directory.Delete(ingestionDirectory, true);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Could not remove ingestion directory {Directory} after a failed extraction", ingestionDirectory);
                }

                throw;
            }
        }
        finally
        {
            // The temporary archive is removed whether or not the download and extraction succeed.
            if (File.Exists(tempArchive))
                File.Delete(tempArchive);
        }
    }
}
