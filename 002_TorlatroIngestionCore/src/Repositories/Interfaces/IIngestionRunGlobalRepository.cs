/*
 * Declares ingestion run storage across tenants. Runs are created for a data source with an
 * optional initial state and properties JSON. State updates take an optional tenant and metadata.
 * Stale runs are found by separate running and scheduled cutoffs. Lookups go by id, run Guid,
 * tenant and data source.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using System.Linq.Expressions;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IIngestionRunGlobalRepository
{
    Task<IngestionRun> Create(int dataSourceId, IngestionFormatType ingestionFormatType, IngestionStateEnum? ingestionStateEnum = null, string? propertiesJson = null);
    Task<bool> UpdateState(int ingestionId, IngestionStateEnum state, string? metadata = null);
    /// <summary>
    /// Both UpdateState overloads return a bool; this one also takes a TenantId.
    /// </summary>
    Task<bool> UpdateState(int ingestionId, TenantId tenant, IngestionStateEnum state, string? metadata = null);
    Task<IReadOnlyCollection<StaleIngestionRun>> GetStaleRuns(DateTime runningCutoff, DateTime scheduledCutoff);
    /// <summary>
    /// Returns the newly scheduled run, which is not nullable.
    /// </summary>
    Task<IngestionRun> CancelWaitingAndScheduleNew(int dataSourceId, IngestionFormatType ingestionFormatType, string? propertiesJson = null);
    Task<IngestionRun?> GetById(int ingestionRunId);
    Task<IngestionRun?> GetByIdAndTenant(int ingestionRunId, Guid tenantGuid);
    Task<IngestionRun?> GetByUuidAndTenant(Guid runUuid, Guid tenantGuid);
    /// <summary>
    /// This GetById overload projects the run through a selector within a tenant, with a nullable
    /// result.
    /// </summary>
    Task<T?> GetById<T>(int ingestionRunId, Guid tenantGuid, Expression<Func<IngestionRun, T>> selector);
    Task<string?> GetMetadata(int ingestionId, Guid tenantGuid);
    Task<string?> GetWorkerConnectionString(int ingestionId, Guid tenantGuid);
    Task<IngestionRun?> GetLastIngestion(Guid dataSourceGuid);

    /// <summary>
    /// Sits beside GetLastIngestion; both are keyed by data source Guid and may return null.
    /// </summary>
    Task<IngestionRun?> GetLastRealIngestion(Guid dataSourceGuid);
    Task<IngestionRun?> GetPreviousIngestionRun(int ingestionId, Guid dataSourceGuid);
}
