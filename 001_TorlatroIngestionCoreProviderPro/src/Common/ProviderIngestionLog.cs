using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Writes a provider's diagnostics into the ingestion run's event log as well as to the
///     service log. The operator of a platform reads ingestion runs; the container log is
///     whatever shipping the deployment set up, which is not something to assume. Every write is
///     best-effort: a provider must never fail a run because the event log is unavailable
/// </summary>
public sealed class ProviderIngestionLog
{
    private readonly IIngestionLogger _ingestionLogger;
    private ILogger _logger;
    private string _tag;

    /// <summary>
    ///     Both collaborators are optional. A provider instance created by code other than
    ///     OpenIngestion or the activation probe, in tests or by a caller that only has a
    ///     service log, must keep working; without an ingestion logger a diagnostic still
    ///     reaches that service log
    /// </summary>
    public ProviderIngestionLog(IIngestionLogger ingestionLogger, ILogger logger, string tag)
    {
        _logger = logger;
        _tag = tag;
        // A null ingestion logger is replaced, so Write never has to test for it; a null service
        // logger is not replaced.
        _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
    }

    /// <summary>
    ///     A failure already raised, written and thrown - for what stops the run and what the tenant
    ///     must act on - and an error-level diagnostic. The service log being unreachable does not
    ///     stop the failure carrying the message
    /// </summary>
    public async Task FailPaging(string message)
    {
        // Written to the service log first, so the message survives even when the ingestion log
        // write is swallowed by Write.
        _logger?.LogError("{Tag}: {Message}", _tag, message);
        await Error(message);
        // Always throws, so a caller that awaits FailPaging never continues past it.
        throw new PaginationStoppedException(message);
    }

    /// <summary>An error-level diagnostic the run could not recover from within itself</summary>
    public Task Error(string message) =>
        Write(SeverityEnum.Error, IngestionLog.Error(message, _tag));

    /// <summary>
    ///     A condition that does not stop the run but leaves the result short of what the catalog
    ///     holds: the objects it missed stay in the catalog, stale, with nothing left to correct
    ///     them. Warning severity, written here so every provider states the consequence in the
    ///     same words
    /// </summary>
    public Task Warning(string message) =>
        Write(SeverityEnum.Warning, IngestionLog.Info(message, _tag));

    /// <summary>Fails the run when the guard judged the walk over: a stall is not an empty catalog</summary>
    public async Task ThrowIfStopped(PaginationGuard guard, PageVerdict verdict)
    {
        // StopMessage returns null for Continue and Exhausted, so only Repeated and OffHost fail
        // the run.
        var message = guard.StopMessage(verdict);
        if (message != null)
        {
            await FailPaging(message);
        }
    }

    /// <summary>
    /// Exceptions from the ingestion logger are caught and downgraded to a service-log warning; no
    /// write through this method fails the caller.
    /// </summary>
    private async Task Write(SeverityEnum severity, IngestionLog log)
    {
        try
        {
            await _ingestionLogger.Log(severity, log);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("{Tag}: could not write to the ingestion log ({Type}: {Message}) - the scan continues",
                _tag, ex.GetType().Name, ex.Message);
        }
    }
}
