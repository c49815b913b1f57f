/*
 * Writes log entries for one ingestion run to a log repository, stamping each with the current UTC
 * time from the time service. A one-slot semaphore lets only one write run at a time, so
 * concurrent callers queue instead of using the repository in parallel. Disposal also disposes an
 * optional object handed over at construction.
 */
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Services;
using IIngestionLogger = Torlatro.Ingestion.Shared.Logging.IIngestionLogger;

namespace Torlatro.Ingestion.Core.Logging;

public sealed class IngestionLogger : IIngestionLogger, IDisposable
{
    private readonly IIngestionLogRepository _ingestionLogRepository;
    private readonly ITimeService _timeService;
    private readonly int _ingestionId;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly IDisposable? _ownedContext;

    public IngestionLogger(
        ITimeService timeService,
        IIngestionLogRepository ingestionLogRepository,
        int ingestionId,
        IDisposable? ownedContext = null)
    {
        _timeService = timeService;
        _ingestionId = ingestionId;
        _ingestionLogRepository = ingestionLogRepository;
        _ownedContext = ownedContext;
    }

    public async Task Log(SeverityEnum severity, IngestionLog log)
    {
        await _semaphore.WaitAsync();

        try
        {
            var utcNow = _timeService.GetUtcNow();
            await _ingestionLogRepository.Add(
                severity,
                _ingestionId,
                utcNow,
                log.Tag,
                log.Message);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        // Log must not be called after Dispose, since waiting on the disposed semaphore throws.
        _semaphore.Dispose();
        _ownedContext?.Dispose();
    }
}
