/*
 * Declares one asynchronous call that publishes an ingestion state change for a run and a data
 * source Guid, along with metadata text and a read-only collection of log records.
 */
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.ExternalClient;

public interface IIngestionWebhookStateService
{
    Task PublishChangeState(IngestionStateEnum state, int ingestionRunId, Guid dataSourceGuid,
        string metadata,
        IReadOnlyCollection<IngestionLogRecord> logs,
        CancellationToken ct = default);
}
