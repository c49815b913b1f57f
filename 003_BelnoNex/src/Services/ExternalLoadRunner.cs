using System.IO.Compression;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;
using Torlatro.Ingestion.Worker.Common.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog.Context;

namespace BelnoNex.Services;

/// <summary>
/// Runs one extraction: resolve queries, extract, build the archive, upload, confirm; returns false
/// on any failure after reporting it where possible.
/// </summary>
internal sealed class ExternalLoadRunner
{
    private readonly ILogger<ExternalLoadRunner> _logger;
    private readonly ITimeService _timeService;
    private readonly IIngestionCloudServiceClient _ingestionCloudServiceClient;
    private readonly OperationFactory _operationFactory;
    private readonly ExternalLoadConfiguration _externalLoadConfiguration;
    private readonly LocalRestartService _localRestartService;
    private readonly RuntimeIngestionLogger _runtimeIngestionLogger;
    private readonly RuntimeRetentionService _retentionService;
    private readonly IIngestionCorrelationContext _correlationContext;

    public ExternalLoadRunner(
        ILogger<ExternalLoadRunner> logger, ITimeService timeService,
        IIngestionCloudServiceClient ingestionCloudServiceClient,
        OperationFactory operationFactory, ExternalLoadConfiguration externalLoadConfiguration,
        LocalRestartService localRestartService, RuntimeIngestionLogger runtimeIngestionLogger,
        RuntimeRetentionService retentionService, IIngestionCorrelationContext correlationContext)
    {
        _logger = logger;
        _timeService = timeService;
        _operationFactory = operationFactory;
        _externalLoadConfiguration = externalLoadConfiguration;
        _ingestionCloudServiceClient = ingestionCloudServiceClient;
        _localRestartService = localRestartService;
        _runtimeIngestionLogger = runtimeIngestionLogger;
        _retentionService = retentionService;
        _correlationContext = correlationContext;
    }

    /// <summary>Returns false when the run failed; on success the retained runtime artifacts are pruned.</summary>
    public async Task<bool> Run(bool restart)
    {

        var operation = _operationFactory.GetOperation(_externalLoadConfiguration.DataSource.ProviderKey);
        // The UTC timestamp, e.g. "20240131235959", becomes the run key that names both the
        // archive and the run log.
        var all = _timeService.GetUtcNow().ToString("yyyyMMddHHmmss");
        var ok = await InnerRun(operation, new ExternalLoadInput(_externalLoadConfiguration, Torlatro.Ingestion.Shared.Enums.IngestionFormatType.FromName(_externalLoadConfiguration.DataSource.Format), all), restart);

        if (ok)
        {
            _retentionService.Prune();
        }

        return ok;
    }

    /// <summary>
    /// Fetch the data source's query manifest, provider version, and pending restart-run request.
    /// Returns the failure reason when the local provider version does not match the cloud one;
    /// fills the input's query set on success. Already supplied queries or a null DataSourceUuid
    /// skip the cloud call.
    /// </summary>
    private async Task<(string? Failure, DateTimeOffset? RestartRequestedAt)> TryResolveQueries(ExternalLoadInput input)
    {
        // An empty query list counts as missing, so the cloud is asked again; without a
        // DataSourceUuid there is nothing to ask and no restart request can arrive.
        if (input.Queries is not { Count: > 0 } && input.DataSourceUuid is not null)
        {
            var result = await _ingestionCloudServiceClient.GetDataSourceQueries(input.DataSourceUuid.Value);
            // A null query list from the cloud becomes empty so later code never sees null.
            input.Queries = result.Queries ?? Array.Empty<IngestionQueryVm>();

            // Only a major mismatch aborts; any other compatibility result proceeds.
            if (_externalLoadConfiguration.General.CheckProviderVersion && ProviderVersionCheck.Evaluate(input.ProviderKey, result.ProviderVersion) == ProviderVersionCompatibility.MISMATCH)
            {
                _logger.LogError(
                    "Aborting ingestion for data source {@DataSource}: local provider version {LocalVersion} does not match cloud " +
                    "version {CloudVersion}. Update the Integration Runtime.", input.Identifier,
                    ProviderVersions.GetVersion(input.ProviderKey), result.ProviderVersion);

                return (
                    "Provider version mismatch: local " + $"{ProviderVersions.GetVersion(input.ProviderKey)} does not " +
                    $"match cloud {result.ProviderVersion}. Update the Integration Runtime.", null);
            }

            return (null, result.RestartRequestedAt);
        }

        return (null, null);
    }

    private async Task<bool> InnerRun(IIngestionOperation operation, ExternalLoadInput input, bool restart)
    {
        var zipPath = GetZipPath(input);
        var logFile = Path.Combine(_externalLoadConfiguration.General.WorkingFolder, "Logs", "Ingestion#" + input.IngestionRunKey + ".log");

        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);

        // Every using below is disposed at method exit, after the early Dispose calls, so the file
        // logger must tolerate a second Dispose.
        using var loggerContext = IngestionRuntimeLogger.FileLog(logFile);
        using var correlationProperty = LogContext.PushProperty("IngestionCorrelationId", _correlationContext.GetOrCreate());
        using var dataSourceProperty = LogContext.PushProperty("DataSourceUuid", input.DataSourceUuid);
        using var providerProperty = LogContext.PushProperty("ProviderKey", input.ProviderKey);
        using var formatProperty = LogContext.PushProperty("Format", input.Format.Name);
        using var runProperty = LogContext.PushProperty("RunKey", input.IngestionRunKey);
        // "Step" identifies the run phase the following log lines belong to.
        using var step = new StepScope();

        _logger.LogInformation(
            "Run context: data source {DataSourceUuid}, provider {ProviderKey}, format {Format}, run key {RunKey}, correlation {IngestionCorrelationId}",
            input.DataSourceUuid, input.ProviderKey, input.Format.Name, input.IngestionRunKey, _correlationContext.GetOrCreate());

        _logger.LogInformation("Data source {@DataSource}: started - format {@Format}", input.Identifier, input.Format.Name);

        step.Set("fetch-queries");
        var resolution = await TryResolveQueries(input);

        if (resolution.Failure is not null)
        {
            // Close the run log so its tail can be sent with the failure report.
            loggerContext.Dispose();
            await TryReportRunFailed(input, resolution.Failure, logFile);

            return false;
        }

        // A cloud restart request upgrades a normal run to a restart run, with the same backup as
        // a local --restart.
        var cloudRestartRequestedAt = resolution.RestartRequestedAt;

        if (cloudRestartRequestedAt.HasValue && !restart)
        {
            _logger.LogInformation("Restart requested by the cloud at {RestartRequestedAt}; running as --restart", cloudRestartRequestedAt.Value);
            restart = true;
        }

        // The upload is flagged as a restart for an explicit or cloud restart and also for the
        // first diff run, but only a real restart backs up the data source folder.
        var effectiveRestart = restart || _localRestartService.IsDiffFirstRun();

        if (restart)
        {
            _localRestartService.BackupDataSourceFolder();
        }

        var zipCompleted = false;
        var uploadAttempted = false;
        var uploaded = false;
        // With ExtractOnly set, the archive is built but never uploaded, and no failure is
        // reported to the cloud.
        var uploadTarget = _externalLoadConfiguration.General.ExtractOnly ? null : input.DataSourceUuid;

        try
        {
            step.Set("extract");
            var result = new OperationProgressWriter(_runtimeIngestionLogger);

            // The operation is started before the archive is opened; its results are consumed from
            // the channel while it still runs, so the zip loop and extraction overlap.
            var operationTask = operation.Run(input, result);

            // Create the folder before ZipFile.OpenAsync creates the archive inside it.
            Directory.CreateDirectory(Path.Combine(input.LoadConfiguration.General.WorkingFolder, input.GetFolderPath()));

            ExternalLoadConfiguration.IngestionDataSource dataSource = input.LoadConfiguration.DataSource;
            // The connection is replaced with an empty dictionary so connection values are not
            // written into _metadata.json.
            var metadata = new ExternalRuntimeOperation.Metadata
            {
                DataSource = new ExternalLoadConfiguration.IngestionDataSource
                {
                    ProviderKey = dataSource.ProviderKey,
                    Uuid = dataSource.Uuid,
                    Format = dataSource.Format,
                    Connection = new Dictionary<string, Object>(),
                    Settings = dataSource.Settings
                }
            };

            step.Set("zip");
            await using (var zipArchive = await ZipFile.OpenAsync(zipPath, ZipArchiveMode.Create))
            {
                await foreach (var queryResult in result.Channel.Reader.ReadAllAsync())
                {
                    foreach (var (_, path, _) in queryResult.Paths)
                    {
                        await AddFileToZipArchive(zipArchive, path);
                    }

                    metadata.AddQueryMetadata(queryResult);
                }

                // Awaited only after the channel drains, so an extraction failure surfaces here,
                // before metadata and the log are added and before zipCompleted is set.
                await operationTask;

                _logger.LogInformation("Data source {@DataSource}: Reading all queries finished", input.Identifier);
                AddObjectToZipArchive(zipArchive, "_metadata.json", metadata);

                if (uploadTarget is not null)
                {
                    _logger.LogInformation(
                        "Data source {@DataSource}: Extraction finished, sending the archive to the ingestion cloud - the send result " +
                        "is recorded in the runtime log, not here", input.Identifier);
                }

                // Close the run log before it is added, so the archive carries the complete log.
                loggerContext.Dispose();

                await AddFileToZipArchive(zipArchive, logFile);
            }
            // Set only after the archive is disposed, so the file on disk is complete when this is
            // true.
            zipCompleted = true;

            step.Set("upload");
            if (uploadTarget is not null)
            {
                uploadAttempted = true;

                await _ingestionCloudServiceClient.UploadDataToIngestionCloud(uploadTarget.Value, "application/zip", Path.GetFileName(zipPath), () => File.OpenRead(zipPath), effectiveRestart, cloudRestartRequestedAt);
                // Set before the marker file is written, so a failure writing the marker still
                // keeps the archive rather than deleting it.
                uploaded = true;

                // Mark the archive as delivered to the cloud.
                File.WriteAllText(zipPath + ".uploaded", string.Empty);
                _logger.LogInformation("Data source {@DataSource}: Result sent to ingestion cloud for further processing", input.Identifier);
            }

            step.Set("confirm");
            // Confirm runs after upload; if it throws, the archive is complete and delivered, so
            // the catch neither deletes it nor reports a failure.
            await result.Confirm();

            _logger.LogInformation("Data source {@DataSource}: Processing finished successfully", input.Identifier);

            return true;
        }
        catch (Exception e)
        {
            // An upload failure is NOT an extraction failure: the archive is fully built and is the
            // only copy of the extracted data left on the runtime host, so it must be kept for a
            // later `upload -c <config> -p <zip>` instead of being discarded with everything else.
            if (zipCompleted && !uploaded)
            {
                if (uploadAttempted)
                {
                    _logger.LogError(e,
                        "Data source {@DataSource}: Upload has failed. The archive is kept; re-send it with: " +
                        "upload -c <your-config.json> -p \"{ZipPath}\". The run log is at \"{RunLogFile}\"", input.Identifier, zipPath, Path.GetFullPath(logFile));

                    await TryReportRunFailed(input, "Upload failed: " + e.Message + " The extraction archive is kept on the runtime host and can be re-sent with the upload command.", logFile);
                }
                else
                {
                    _logger.LogError(e, "Data source {@DataSource}: Processing has failed after the extraction archive was completed. The archive is kept at \"{ZipPath}\". The run log is at \"{RunLogFile}\"", input.Identifier, zipPath, Path.GetFullPath(logFile));
                }
            }
            else
            {
                _logger.LogError(e, "Data source {@DataSource}: Processing has failed. The run log is at \"{RunLogFile}\"", input.Identifier, Path.GetFullPath(logFile));

                // Nothing usable survived: a partial archive must never be mistaken for a clean run.
                File.Delete(zipPath);

                // A failure after a completed and uploaded archive is not reported as a failed
                // run.
                if (!zipCompleted)
                {
                    await TryReportRunFailed(input, "Extraction failed: " + e.Message, logFile);
                }
            }

            return false;
        }
    }

    /// <summary>Tell the ingestion cloud a run failed so it is marked failed immediately.
    /// Never throws - a broken report path must not mask the original failure. The run log's tail
    /// is sent with the report so the cause is visible on the status screen.</summary>
    private async Task TryReportRunFailed(ExternalLoadInput input, string reason, string? runLogFile = null)
    {
        // Nothing is reported without a cloud target, matching the upload rule.
        if (_externalLoadConfiguration.General.ExtractOnly || input.DataSourceUuid is null)
        {
            return;
        }

        try
        {
            var logTail = runLogFile is null ? null : LogTailReader.ReadTail(runLogFile);
            await _ingestionCloudServiceClient.ReportRunFailed(input.DataSourceUuid.Value, reason, logTail);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Data source {@DataSource}: could not report the failed run to the ingestion cloud", input.Identifier);
        }
    }

    /// <summary>
    /// The archive's full path, shared by the extraction writer and the upload step so a
    /// retained-on-failure archive points at exactly the file the next upload command needs.
    /// </summary>
    private static string GetZipPath(ExternalLoadInput input)
    {
        // The run key gets a .zip extension, e.g. <WorkingFolder>/<folder>/20240131235959.zip.
        var zipPath = Path.ChangeExtension(Path.Combine(input.LoadConfiguration.General.WorkingFolder, input.GetFolderPath(), input.IngestionRunKey), "zip");

        return zipPath;
    }

    private static async Task AddFileToZipArchive(ZipArchive zipArchive, string filePath)
    {
        // Entries are named by file name only, so two paths with the same file name produce
        // duplicate entries.
        var dataEntry = zipArchive.CreateEntry(Path.GetFileName(filePath));

        await using var zipStream = await dataEntry.OpenAsync();
        await using var fileStream = File.OpenRead(filePath);

        await fileStream.CopyToAsync(zipStream);
    }

    private static void AddObjectToZipArchive(ZipArchive zipArchive, string name, object metadata)
    {
        var metadataEntry = zipArchive.CreateEntry(name);

        using var writer = new StreamWriter(metadataEntry.Open());
        var serializer = JsonSerializer.Create(new JsonSerializerSettings { Formatting = Formatting.Indented });

        serializer.Serialize(writer, metadata);
    }

    /// <summary>
    /// Pushes a "Step" log-context property that is replaced as the run moves through
    /// fetch-queries → extract → zip → upload → confirm, so every ILogger line is tagged with
    /// the step it belongs to.
    /// </summary>
    private sealed class StepScope : IDisposable
    {
        /// <summary>
        /// Only one Step property is pushed at a time; each Set pops the previous one first.
        /// </summary>
        private IDisposable? _current;

        public void Set(string step)
        {
            _current?.Dispose();
            _current = LogContext.PushProperty("Step", step);
        }

        public void Dispose() => _current?.Dispose();
    }
}
