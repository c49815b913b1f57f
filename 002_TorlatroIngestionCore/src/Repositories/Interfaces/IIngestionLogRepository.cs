/*
 * Declares ingestion log access: reading a run's logs with or without a tenant filter, adding one
 * entry by severity, tag and message, or adding a batch for an ingestion.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IIngestionLogRepository
{
    Task<IReadOnlyCollection<IngestionLog>> GetAll(int ingestionRunId);
    Task<IReadOnlyCollection<IngestionLog>> GetAll(int ingestionRunId, int tenantId);
    Task Add(SeverityEnum severity, int ingestionId, DateTime timeStamp, string tag, string message);
    Task AddRange(IReadOnlyCollection<IngestionLog> logs, int ingestionId);
}
