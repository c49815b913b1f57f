using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Services;
using Torlatro.Ingestion.Shared.Query;

namespace BelnoNex.Services;

/// <summary>
/// Local side of a restart: discards the local data-source cache so the next run downloads a fresh
/// seed instead of a diff, and tells whether this run starts from an empty diff cache.
/// </summary>
internal sealed class LocalRestartService
{
    private readonly Microsoft.Extensions.Logging.ILogger<LocalRestartService> _logger;
    private readonly ITimeService _timeService;
    private readonly ExternalLoadConfiguration _configuration;

    public LocalRestartService(
        Microsoft.Extensions.Logging.ILogger<LocalRestartService> logger,
        ITimeService timeService,
        ExternalLoadConfiguration configuration)
    {
        _logger = logger;
        _timeService = timeService;
        _configuration = configuration;
    }

    /// <summary>
    /// Discards the local cache so the next run downloads a fresh seed. The data-source working folder
    /// is renamed aside with a UTC timestamp suffix rather than deleted.
    /// </summary>
    public void BackupDataSourceFolder()
    {
        // Fails before touching the disk; without a Uuid the cache folder name cannot be formed.
        if (_configuration.DataSource.Uuid is not Guid dataSourceUuid)
            throw new InvalidOperationException("--restart requires DataSource.Uuid in configuration");

        var providerKey = _configuration.DataSource.ProviderKey;
        // This folder name must match the one IsDiffFirstRun and the retention service build, or
        // restarts and pruning would look at different folders.
        var cacheDirectory = Path.Combine(
            _configuration.General.WorkingFolder,
            $"Provider#{providerKey}#DataSource#{dataSourceUuid}");

        if (!Directory.Exists(cacheDirectory))
        {
            _logger.LogInformation("Restart: data source folder {Folder} does not exist, nothing to back up", cacheDirectory);
            return;
        }

        // Second resolution; a second restart within the same second would target an existing
        // backup name and the move would throw.
        var timestamp = _timeService.GetUtcNow().ToString("yyyyMMddHHmmss");
        var backupDirectory = cacheDirectory + ".backup-" + timestamp;
        // Renaming aside keeps the old cache recoverable until retention deletes the ".backup-*"
        // folders.
        Directory.Move(cacheDirectory, backupDirectory);
        _logger.LogInformation("Restart: renamed {Folder} -> {Backup}", cacheDirectory, backupDirectory);
    }

    /// <summary>
    /// True when the configured format is diff and the per-data-source hash cache
    /// (Provider#{Key}#DataSource#{Uuid}/!Hash) does not exist or holds no entries, so this run starts
    /// from an empty cache.
    /// </summary>
    public bool IsDiffFirstRun()
    {
        // Without a Uuid there is no per-data-source cache, so this is never treated as a diff
        // first run.
        if (_configuration.DataSource.Uuid is null)
            return false;

        if (IngestionFormatType.FromName(_configuration.DataSource.Format) != IngestionFormatType.Diff)
            return false;

        var cacheFolder = Path.Combine(
            _configuration.General.WorkingFolder,
            $"Provider#{_configuration.DataSource.ProviderKey}#DataSource#{_configuration.DataSource.Uuid}");
        var hashFolder = Path.Combine(cacheFolder, "!Hash");

        // Only "*.json" files count as entries; a hash folder holding other files still counts as
        // empty.
        return !Directory.Exists(hashFolder) || !Directory.EnumerateFiles(hashFolder, "*.json").Any();
    }
}
