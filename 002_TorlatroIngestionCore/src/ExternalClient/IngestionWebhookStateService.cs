/*
 * Records that an ingestion run needs a webhook callback by enqueuing its id with the current UTC
 * time. The state and data source guid are used only to give the error log context. Any enqueue
 * failure is logged and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.ExternalClient;

/// <summary>
/// Enqueues one outbound webhook delivery per ingestion state transition into
/// the callback delivery outbox. The metadata and logs passed in are not
/// persisted or forwarded through the outbox.
/// </summary>
public sealed class IngestionWebhookStateService : IIngestionWebhookStateService
{
    private readonly ILogger<IngestionWebhookStateService> _logger;
    private readonly ICallbackDeliveryRepository _callbackDeliveryRepository;
    private readonly ITimeService _timeService;

    public IngestionWebhookStateService(ILogger<IngestionWebhookStateService> logger, ITimeService timeService,
        ICallbackDeliveryRepository callbackDeliveryRepository)
    {
        _logger = logger;
        _timeService = timeService;
        _callbackDeliveryRepository = callbackDeliveryRepository;
    }

    public async Task PublishChangeState(IngestionStateEnum state, int ingestionRunId, Guid dataSourceGuid,
        string metadata, IReadOnlyCollection<IngestionLogRecord> logs, CancellationToken ct = default)
    {
        try
        {
            // Only the run id and timestamp are stored, so a run that changes state several times
            // is enqueued once per call.
            await _callbackDeliveryRepository.Enqueue(ingestionRunId, _timeService.GetUtcNow(), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Ingestion {IngestionId} ({DataSourceGuid}, state={State}): could not enqueue webhook callback",
                ingestionRunId, dataSourceGuid, state.Name);
            // Rethrowing lets the caller's state transition see that no callback was queued,
            // rather than the failure passing silently.
            throw;
        }
    }
}
