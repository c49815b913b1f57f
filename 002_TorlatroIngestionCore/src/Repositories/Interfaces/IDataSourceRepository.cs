/*
 * Declares the data source queries and writes used for scheduling, ingestion and webhooks. Lookups
 * take an integer id, a Guid, or a Guid scoped to a tenant given as an int id or a Guid, and
 * single lookups have nullable results. Writes cover create-or-update from API input or from a
 * DataSourceUpdated event, state changes, and a restart request that can be recorded, read back
 * and cleared.
 */
using Torlatro.Ingestion.Communication.Events;
using Torlatro.Ingestion.Core.Ingestion;
using Torlatro.Ingestion.Core.Model.DataSource;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IDataSourceRepository
{
    /// <summary>
    /// Overloaded with and without a tenant Guid filter.
    /// </summary>
    Task<IReadOnlyCollection<SchedulingDataSourceVm>> GetActiveAndCloud();
    Task<IReadOnlyCollection<SchedulingDataSourceVm>> GetActiveAndCloud(Guid tenantGuid);

    Task<IReadOnlyCollection<string>> GetCloudIdentifiers(Guid tenantGuid);

    Task<IReadOnlyCollection<string>> GetTenantWorkers(int tenantId);

    Task<IReadOnlyCollection<DataSourceVm>> GetAll(TenantInfo tenant);
    /// <summary>
    /// Takes an expression over the DataSource entity; TResult is whatever that expression yields,
    /// and the result is nullable.
    /// </summary>
    Task<TResult?> GetByUuid<TResult>(Guid uuid, System.Linq.Expressions.Expression<Func<DataSource, TResult>> selector);
    Task<IngestionDataSourceVm?> GetById(int dataSourceId);
    Task<SchedulingDataSourceVm?> GetSchedulingDataSource(Guid uuid);
    Task<IngestionDataSourceVm?> GetVmById(Guid guid, int tenantId);

    Task<IngestionDataSourceVm?> GetVmByGuid(Guid guid, Guid tenantGuid);

    Task<string?> FindIdentifier(Guid dataSourceGuid, Guid tenantGuid);
    Task<IReadOnlyCollection<IngestionQueryVm>> GetDataSourceQueries(int dataSourceId);

    Task<IngestionStoreVm?> GetIngestionStore(int dataSourceId);

    Task CreateOrUpdate(Guid dataSourceGuid, DataSourceInputVm input, TenantInfo tenant, string workerIdent, Guid connectionGuid);
    Task CreateOrUpdate(DataSourceUpdated input, Guid tenantGuid, string workerIdent);

    /// <summary>
    /// The tenant id is optional here, defaulting to null, and the outcome comes back as a bool.
    /// </summary>
    Task<bool> ChangeState(Guid dataSourceGuid, DataSourceStateEnum state, int? tenantId = null);

    Task<IngestionDataSourceWebhookVm?> GetWebhookInfo(Guid uuid);

    Task RequestRestart(Guid dataSourceGuid, int tenantId, string requestedBy, DateTime requestedAt);

    /// <summary>
    /// Takes the nullable time of the request being honoured and reports the outcome as a bool.
    /// </summary>
    Task<bool> ClearRestartRequest(Guid dataSourceGuid, int tenantId, DateTime? honouredRequest);

    Task<DateTime?> GetRestartRequestedAt(Guid dataSourceGuid, int tenantId);

    /// <summary>
    /// Returns a plain Task, so no bool comes back from this existence check.
    /// </summary>
    Task Exists(Guid dataSourceGuid, int tenantId);
}
