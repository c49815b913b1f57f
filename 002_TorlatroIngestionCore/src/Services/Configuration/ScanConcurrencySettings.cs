namespace Torlatro.Ingestion.Core.Services.Configuration
{
  /// <summary>
  /// Configurable thresholds for the per-environment heavy-run detection. A run is classified
  /// as heavy if any one of them is exceeded in the last completed run; otherwise light.
  /// </summary>
  /// <param name="MaxItemBytes">Largest serialized item (stage or collection), in bytes. 16 MiB.</param>
  /// <param name="HashEntriesPeak">Stage-instance-hashes registered in a run.</param>
  /// <param name="DurationSeconds">Wall-clock duration of the scan stages, in seconds.</param>
  public sealed record HeavyThresholds(long MaxItemBytes, int HashEntriesPeak, int DurationSeconds);

  /// <summary>
  /// First-order model of a concurrency slot's peak working set, used to size the slot pool against
  /// the pod's memory budget.
  /// </summary>
  /// <param name="BaselineBytes">Constant overhead of the worker plus the scan pipeline on a slot, in bytes. Default 64 MiB.</param>
  /// <param name="ExpansionFactor">Peak working-set expansion factor. Default 40.</param>
  /// <param name="HashEntryBytes">Bytes per hash entry on a heavy run as a stage-instance-hashes key plus integer. Default 96 B.</param>
  /// <param name="HeavyBytes">Footprint budget reserved per heavy slot. Default 512 MiB.</param>
  public sealed record MemoryEstimateSettings(long BaselineBytes, int ExpansionFactor, int HashEntryBytes, long HeavyBytes)
  {
    /// <summary>
    /// Returns <see cref="Default"/> with every configured (positive) value replacing the
    /// corresponding constant.
    /// </summary>
    public MemoryEstimateSettings Normalized() => new(
      BaselineBytes > 0 ? BaselineBytes : Default.BaselineBytes,
      ExpansionFactor > 0 ? ExpansionFactor : Default.ExpansionFactor,
      HashEntryBytes > 0 ? HashEntryBytes : Default.HashEntryBytes,
      HeavyBytes > 0 ? HeavyBytes : Default.HeavyBytes);

    /// <summary>
    /// Fallback for every non-positive field in Normalized(), so a configured 0 or negative value
    /// resolves to 64 MiB baseline, factor 40, 96 B per hash entry and 512 MiB per heavy slot. The
    /// constants are long arithmetic, so 512 MiB does not overflow int.
    /// </summary>
    public static MemoryEstimateSettings Default { get; } = new(
      64L * 1024 * 1024,
      40,
      96,
      512L * 1024 * 1024);
  }

  /// <summary>
  /// Concurrency-limiter settings.
  /// </summary>
  /// <param name="LightSlots">Lightweight slot concurrency (0 = automatic).</param>
  /// <param name="HistoryRuns">Prior completed runs inspected per environment when classifying.</param>
  /// <param name="MinRunsForLight">Minimum completed runs required before an environment may be scheduled as light.</param>
  /// <param name="Heavy">Heavy/light classification thresholds.</param>
  /// <param name="Memory">Memory-budget model used to cap the slot count by working set.</param>
  public sealed record ScanConcurrencySettings(
    int LightSlots,
    int HistoryRuns,
    int MinRunsForLight,
    HeavyThresholds Heavy,
    MemoryEstimateSettings? Memory = null)
  {
    /// <summary>
    /// Returns <see cref="Memory"/> if provided, else <see cref="MemoryEstimateSettings.Default"/>, normalized.
    /// </summary>
    public MemoryEstimateSettings MemoryOrDefault() => (Memory ?? MemoryEstimateSettings.Default).Normalized();

    /// <summary>
    /// Defaults: automatic light slots, 20 runs of history, 3 runs before light, and heavy at 16
    /// MiB items, 250000 hash entries or 900 seconds. Any one exceeded marks the run heavy.
    /// </summary>
    public static ScanConcurrencySettings Default { get; } = new(
      0,
      20,
      3,
      new HeavyThresholds(16L * 1024 * 1024, 250000, 900),
      MemoryEstimateSettings.Default);
  }
}
