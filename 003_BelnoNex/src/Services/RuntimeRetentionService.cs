using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared.Services;
using Torlatro.Ingestion.Shared.Query;

namespace BelnoNex.Services;

/// <summary>
/// Bounds the volumes the runtime keeps across runs: run logs, run archives, and restart backups.
/// Every target has its own guarded, logged phase and its own thresholds.
/// </summary>
internal sealed class RuntimeRetentionService
{
    /// <summary>The newest run logs up to this count are never deleted, whatever their age.</summary>
    private const int AlwaysKeepNewestRunLogs = 5;

    private const string UploadedMarkerExtension = ".uploaded";

    private readonly Microsoft.Extensions.Logging.ILogger<RuntimeRetentionService> _logger;
    private readonly ExternalLoadConfiguration _configuration;
    private readonly ITimeService _timeService;

    public RuntimeRetentionService(
        Microsoft.Extensions.Logging.ILogger<RuntimeRetentionService> logger,
        ExternalLoadConfiguration configuration,
        ITimeService timeService)
    {
        _logger = logger;
        _configuration = configuration;
        _timeService = timeService;
    }

    public void Prune()
    {
        // Each phase is guarded separately so a failure in one does not skip the later ones.
        PruneGuarded("run logs", PruneRunLogs);
        PruneGuarded("archives", PruneArchives);
        PruneGuarded("backups", PruneBackups);
    }

    private void PruneGuarded(string target, Action prune)
    {
        try { prune(); }
        // Retention is housekeeping: a failure here never fails the completed run.
        catch (Exception e)
        {
            _logger.LogWarning(e, "Retention: pruning {Target} failed; continuing", target);
        }
    }

    private void PruneRunLogs()
    {
        var folder = Path.Combine(_configuration.General.WorkingFolder, "Logs");
        if (!Directory.Exists(folder))
            return;

        var cutoff = _timeService.GetUtcNow().AddDays(-_configuration.General.Retention.LogRetentionDays);

        // Age is judged by last write time; skipping the newest five happens before the age
        // filter, so those five survive even when older than the cutoff.
        var prunable = Directory.GetFiles(folder, "Ingestion#*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(AlwaysKeepNewestRunLogs)
            .Where(f => File.GetLastWriteTimeUtc(f) < cutoff);

        foreach (var file in prunable)
            DeleteFile(file);
    }

    private void PruneArchives()
    {
        var folder = DataSourceFolder();
        if (folder is null || !Directory.Exists(folder))
            return;

        // Upload mode: a zip whose upload has not been confirmed by the server is never deleted.
        var extractOnly = _configuration.General.ExtractOnly;

        // In extract-only mode no uploads happen, so every zip is eligible; otherwise only zips
        // with an uploaded marker are, and the kept count applies to eligible zips only.
        var prunable = Directory.GetFiles(folder, "*.zip")
            .Where(z => extractOnly || File.Exists(z + UploadedMarkerExtension))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(_configuration.General.Retention.KeepRunArchives);

        foreach (var archive in prunable)
        {
            DeleteFile(archive);
            // The marker is removed after its zip so no marker is left pointing at a missing
            // archive.
            if (File.Exists(archive + UploadedMarkerExtension))
                File.Delete(archive + UploadedMarkerExtension);
        }
    }

    private void PruneBackups()
    {
        var folder = DataSourceFolder();
        if (folder is null)
            return;

        // Every backup is deleted with no age or count limit; the search runs in the parent folder
        // since backups are siblings of the data-source folder.
        var backups = Directory.GetDirectories(
            Path.GetDirectoryName(folder)!,
            Path.GetFileName(folder) + ".backup-*");

        foreach (var backup in backups)
        {
            // Measured before deletion only for the log line: the bytes are about to be freed.
            var freed = new DirectoryInfo(backup).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            Directory.Delete(backup, recursive: true);
            _logger.LogInformation("Retention: deleted backup {Folder} ({Bytes} bytes freed)", backup, freed);
        }
    }

    private void DeleteFile(string file)
    {
        // The size is read before deleting, since it cannot be read afterwards.
        var bytes = new FileInfo(file).Length;
        File.Delete(file);
        _logger.LogInformation("Retention: deleted {File} ({Bytes} bytes freed)", file, bytes);
    }

    private string? DataSourceFolder()
    {
        var dataSource = _configuration.DataSource;
        return dataSource.Uuid is null
            ? null
            : Path.Combine(_configuration.General.WorkingFolder, $"Provider#{dataSource.ProviderKey}#DataSource#{dataSource.Uuid}");
    }
}
