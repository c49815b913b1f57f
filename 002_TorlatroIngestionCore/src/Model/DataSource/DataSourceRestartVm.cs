namespace Torlatro.Ingestion.Core.Model.DataSource;

/// <summary>
///     Restart state for a single data source. A non-null
///     <see cref="RestartRequestedAt" /> is the operator request marker; the
///     connector worker consumes it by starting a new run (which clears it).
///     <see cref="PendingUntilRuntimeRuns" /> is true while that request is
///     still outstanding, i.e. no run has started since the marker was set.
/// </summary>
public sealed record DataSourceRestartVm(
    DateTime?   RestartRequestedAt,
    bool        PendingUntilRuntimeRuns);
