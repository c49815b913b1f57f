using Torlatro.Ingestion.Shared.Environment;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// Per-environment ingestion-worker tuning (section <c>di.config.worker</c>): maintenance
/// schedule, folder retention, stage timeout and scan concurrency.
/// </summary>
[EnvConfigurationNamespace("di.config.worker")]
public sealed class WorkerEnvConfiguration: IEnvConfiguration
{
  /// <summary>
  /// Default per-environment wall-clock budget (in minutes) for a single stage. 360 minutes (6 h).
  /// </summary>
  public const int DefaultIngestionTimeoutMinutes = 360;

  #region Public Properties

  /// <summary>
  /// Ingestion-history keep count for the maintenance service (key <c>ingestion_history_keep_count</c>,
  /// default 5).
  /// </summary>
  [EnvConfigurationKey("ingestion_history_keep_count")]
  public int IngestionFolderKeepCount { get; private set; } = 5;

  /// <summary>
  /// Scan concurrency-limiter settings (key <c>scan_concurrency</c>): heavy thresholds, history
  /// window and lightweight slot concurrency. <see cref="ScanConcurrencySettings.Default"/> when unset.
  /// </summary>
  [EnvConfigurationKey("scan_concurrency")]
  public ScanConcurrencySettings ScanConcurrency { get; private set; } = ScanConcurrencySettings.Default;

  /// <summary>
  /// Cron schedule for the ingestion maintenance service (key <c>maintenance_cron</c>).
  /// <c>null</c> when unset.
  /// </summary>
  [EnvConfigurationKey("maintenance_cron")]
  public string? MaintenanceCron { get; private set; }

  /// <summary>
  /// Ingestion wall-clock timeout in minutes (key <c>ingestion_timeout_minutes</c>, default
  /// <see cref="DefaultIngestionTimeoutMinutes"/>).
  /// </summary>
  [EnvConfigurationKey("ingestion_timeout_minutes")]
  public int IngestionTimeoutMinutes { get; private set; } = DefaultIngestionTimeoutMinutes;

  #endregion
}
