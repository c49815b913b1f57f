using BelnoNex.Scheduling;
using Torlatro.Ingestion.Shared.Scheduling;

namespace BelnoNex;

internal sealed partial class RuntimeHostedService
{
    /// <summary>
    /// Runs loads on the cron schedule until the host stops: --restart applies to the first run only,
    /// and runs are at least <see cref="MinimumDelayBetweenRuns"/> apart.
    /// </summary>
    private Task RunScheduled(string cron, CancellationToken stoppingToken)
    {
        var loop = new ScheduledIngestionLoop(
            CronSchedule.Parse(cron),
            MinimumDelayBetweenRuns,
            _logger,
            _timeService.GetOffsetNow,
            DelayUntil);
        return loop.RunAsync(cron, _runOptions.Restart, _runOptions.RunImmediately,
            (restart, ct) => DoIngestion(restart, ct), stoppingToken);
    }
}
