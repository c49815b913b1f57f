/*
 * Declares worker-side ingestion run storage: creating a run with an optional reference ingestion
 * id, updating its state, reading one event of a given type, and finding a run by reference id
 * within a tenant.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IIngestionRunWorkerRepository
{
    Task<IngestionRun> Create(int dataSourceId, IngestionFormatType ingestionFormatType, int? referenceIngestionId, IngestionStateEnum? ingestionStateEnum = null, string? propertiesJson = null);
    Task UpdateState(int ingestionId, IngestionStateEnum state);
    /// <summary>
    /// throwIfNotFound defaults to false, and the result is nullable.
    /// </summary>
    Task<IngestionEvent?> GetEvent(int ingestionId, Shared.Enums.IngestionEventType ingestionEventType, bool throwIfNotFound = false);
    /// <summary>
    /// FindByReferenceId and GetByReferenceId share the same parameters, and both have nullable
    /// results.
    /// </summary>
    Task<IngestionRun?> FindByReferenceId(int referenceId, Guid tenantGuid);
    Task<IngestionRun?> GetByReferenceId(int referenceId, Guid tenantGuid);
}
