using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared.Scheduling;

namespace BelnoNex.Scheduling;

/// <summary>
/// Drives repeated ingestion runs from a cron schedule.
///
/// - The first run starts immediately when requested, otherwise at the next schedule occurrence.
/// - Every next occurrence is computed after the previous run's end, so runs never overlap.
/// - After a run ends, the next run never starts less than the configured minimum delay after the
///   run's end; when that minimum dominates, the next start is the run end plus the delay.
/// - Cancellation stops the schedule.
/// - --restart applies only to the first run; later runs are passed no restart.
/// </summary>
internal sealed class ScheduledIngestionLoop
{
    private readonly CronSchedule _schedule;
    private readonly TimeSpan _minimumDelay;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<DateTimeOffset, CancellationToken, Task> _delayUntil;

    public ScheduledIngestionLoop(
        CronSchedule schedule,
        TimeSpan minimumDelay,
        Microsoft.Extensions.Logging.ILogger logger,
        Func<DateTimeOffset> now,
        Func<DateTimeOffset, CancellationToken, Task> delayUntil)
    {
        _schedule = schedule;
        _minimumDelay = minimumDelay;
        _logger = logger;
        _now = now;
        _delayUntil = delayUntil;
    }

    public async Task RunAsync(
        string cronExpressionText,
        bool restartFirst,
        bool runImmediately,
        Func<bool, CancellationToken, Task> runIngestion,
        CancellationToken cancellationToken)
    {
        // First run: either immediately or at the next schedule occurrence after "now".
        var occurrence = runImmediately ? _now() : RequireNextOccurrence(_now());
        // Occurrence is the cron time for logging; nextStart may be later when the minimum delay
        // pushes it out.
        var nextStart = occurrence;
        var restartConsumed = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            await _delayUntil(nextStart, cancellationToken);
            // Checked again after waiting because the delay function may return without throwing
            // when cancelled.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // --restart only applies to the first run after startup.
            var restartThisRun = restartFirst && !restartConsumed;
            _logger.LogInformation(
                "Scheduled run starting (occurrence {Occurrence}, cron {Cron})",
                occurrence, cronExpressionText);

            var start = _now();
            await runIngestion(restartThisRun, cancellationToken);
            // Set after the run even if it throws? No: a throwing run leaves the loop, so this
            // marks only a completed first run.
            restartConsumed = true;
            var end = _now();
            _logger.LogInformation("Scheduled run finished in {Elapsed}", end - start);

            (occurrence, nextStart) = ScheduleNext(end);
        }
    }

    /// <summary>
    /// Next occurrence after the run end; if that is sooner than the minimum delay after
    /// the end, the actual next start is pushed out to preserve the minimum delay.
    /// </summary>
    private (DateTimeOffset Occurrence, DateTimeOffset ActualStart) ScheduleNext(DateTimeOffset end)
    {
        var occurrence = RequireNextOccurrence(end);
        var minimumNextStart = end + _minimumDelay;
        // With a 5-minute minimum and a run ending at 10:02, a 10:05 occurrence starts at 10:07; a
        // 10:10 one starts at 10:10.
        if (occurrence >= minimumNextStart)
        {
            return (occurrence, occurrence);
        }

        _logger.LogInformation(
            "Next occurrence {Occurrence} is within {MinimumDelay} of run end; next start delayed to {ActualStart} (minimum {MinimumDelay} enforced)",
            occurrence, _minimumDelay, minimumNextStart, _minimumDelay);
        return (occurrence, minimumNextStart);
    }

    private DateTimeOffset RequireNextOccurrence(DateTimeOffset after)
        => _schedule.GetNextOccurrence(after) ?? throw new InvalidOperationException("Cron expression has no future occurrence.");
}
