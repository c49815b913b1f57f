/*
 * Manages the lifecycle of a tenant's data sources and tells the rest of the system about each
 * change through the ingestion event publisher. Create and update calls assign the source to a
 * worker, persist it, replicate the tenant's keys to that worker and then notify it. State changes
 * go through the repository, and most of them publish a configuration-changed event only when the
 * repository reports a change. Run and Restart split on the runtime type: self-hosted sources are
 * refused a run, or get a stored restart request, while cloud-scanned sources get an event.
 */
using Torlatro.Ingestion.Communication.Events;
using Torlatro.Ingestion.Communication.Events.Publisher;
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Model.DataSource;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class DataSourceService : IDataSourceService
{
    private readonly IIngestionEventPublisher _ingestionEventPublisher;
    private readonly IDataSourceRepository _dataSourceRepository;
    private readonly IWorkerRepository _workerRepository;
    private readonly IConnectionRepository _connectionRepository;
    private readonly ITenantContext _tenantContext;
    private readonly ICallbackDeliveryRepository _callbackDeliveryRepository;
    private readonly Shared.Services.ITimeService _timeService;
    private readonly ITenantKeyService _tenantKeyService;

    public DataSourceService(
        IIngestionEventPublisher ingestionEventPublisher,
        IDataSourceRepository dataSourceRepository,
        IWorkerRepository workerRepository,
        IConnectionRepository connectionRepository,
        ITenantContext tenantContext,
        ICallbackDeliveryRepository callbackDeliveryRepository,
        Shared.Services.ITimeService timeService,
        ITenantKeyService tenantKeyService
        )
    {
        _callbackDeliveryRepository = callbackDeliveryRepository;
        _timeService = timeService;
        _tenantKeyService = tenantKeyService;
        _ingestionEventPublisher = ingestionEventPublisher;
        _dataSourceRepository = dataSourceRepository;
        _workerRepository = workerRepository;
        _connectionRepository = connectionRepository;
        _tenantContext = tenantContext;
    }

    public async Task CreateOrUpdate(TenantInfo tenant, Guid dataSourceGuid, DataSourceInputVm dataSourceInputVm)
    {
        // The connection is loaded first, scoped by tenant id, because the worker-updated event at
        // the end needs it.
        var connection = await _connectionRepository.Get(tenant.Id, dataSourceInputVm.ConnectionGuid);
        // A source that already has a worker keeps it, so repeated updates never move it.
        var worker = await GetSuitableWorker(dataSourceGuid);

        // The chosen worker's Ident is stored with the source, and the worker lookups in Delete
        // and GetSuitableWorker later find the worker by the source's guid.
        await _dataSourceRepository.CreateOrUpdate(dataSourceGuid, dataSourceInputVm, tenant, worker.Ident, dataSourceInputVm.ConnectionGuid);

        // The source is read back after saving so the event can carry its DataSourceIdentifier,
        // which the input model does not hold.
        var dataSource = await _dataSourceRepository.GetVmById(dataSourceGuid, tenant.Id);
        await _ingestionEventPublisher.PublishDataSourceConfigurationChanged(dataSourceGuid);

        // Tenant keys are replicated to the chosen worker before the event addressed to that
        // worker is published.
        await _tenantKeyService.ReplicateLatest(tenant, worker.Ident);

        await _ingestionEventPublisher.PublishDataSourceUpdated(worker.Ident,
            EventFactory.CreateDateSourceWorkerUpdated(tenant.Guid, tenant.Ident, dataSourceGuid, dataSource.DataSourceIdentifier, connection, dataSourceInputVm));
    }

    public async Task Delete(Guid dataSourceGuid, TenantInfo tenant)
    {
        // ChangeState returns whether the state change took effect, and every follow-up step below
        // runs only when it did.
        var dataSourceDeleted = await _dataSourceRepository.ChangeState(dataSourceGuid, DataSourceStateEnum.Deleted, tenant.Id);
        if (dataSourceDeleted)
        {
            // Drain any HTTP callback deliveries that are queued for this Data Source.
            await _callbackDeliveryRepository.PurgeForDataSource(dataSourceGuid);

            // The configuration-changed event is published even when no worker is assigned to the
            // source.
            await _ingestionEventPublisher.PublishDataSourceConfigurationChanged(dataSourceGuid);

            var worker = await _workerRepository.GetByDataSourceUuid(dataSourceGuid);
            // With no worker assigned there is nothing to notify, so the method ends here after
            // the purge and the configuration event.
            if (worker == null)
            {
                return;
            }

            // The tenant id in this event comes from the ambient tenant context, not from the
            // tenant argument.
            await _ingestionEventPublisher.PublishDataSourceDeleted(worker.Ident, new DataSourceDeleted(_tenantContext.Current.ToTenantId(), dataSourceGuid));
        }
    }

    public async Task Activate(Guid dataSourceGuid, TenantInfo tenant)
    {
        var dataSourceActivated = await _dataSourceRepository.ChangeState(dataSourceGuid, DataSourceStateEnum.Active, tenant.Id);
        if (dataSourceActivated)
        {
            // As in Inactivate, the event is published only if the repository reports that the
            // state changed.
            await _ingestionEventPublisher.PublishDataSourceConfigurationChanged(dataSourceGuid);
        }
    }

    public async Task<IReadOnlyCollection<IngestionQueryVm>> GetDataSourceQueries(Guid dataSourceGuid, TenantInfo tenant)
    {
        // The source is looked up by guid within the tenant to get the internal DataSourceId that
        // the query lookup is keyed on.
        var dataSource = await _dataSourceRepository.GetVmById(dataSourceGuid, tenant.Id);

        return await _dataSourceRepository.GetDataSourceQueries(dataSource.DataSourceId);
    }

    public async Task Inactivate(Guid dataSourceGuid, TenantInfo tenant)
    {
        var dataSourceInactivated = await _dataSourceRepository.ChangeState(dataSourceGuid, DataSourceStateEnum.Inactive, tenant.Id);
        if (dataSourceInactivated)
        {
            await _ingestionEventPublisher.PublishDataSourceConfigurationChanged(dataSourceGuid);
        }
    }

    public async Task ChangeState(Guid dataSourceGuid, DataSourceStateEnum state, TenantInfo tenant)
    {
        // Unlike Activate, Inactivate and Delete, this ignores the repository's result and always
        // publishes the configuration-changed event.
        await _dataSourceRepository.ChangeState(dataSourceGuid, state, tenant.Id);
        await _ingestionEventPublisher.PublishDataSourceConfigurationChanged(dataSourceGuid);
    }

    public async Task Run(Guid dataSourceGuid, TenantInfo tenant)
    {
        var dataSource = await _dataSourceRepository.GetVmById(dataSourceGuid, tenant.Id);

        // A self-hosted source is scanned by its own Integration Runtime, so the cloud
        // cannot start a run for it; reject the request with a conflict.
        if (dataSource.RuntimeTypeId == Shared.Enums.RuntimeTypeEnum.SelfHosted.Value)
        {
            throw new ConflictException(
                $"Data source {dataSourceGuid} is scanned by its own Integration Runtime, which the cloud " +
                $"cannot start. Request a full re-send with POST api/data-source/{{guid}}/restart, or run the " +
                $"runtime on its host.");
        }

        // Cloud-scanned sources are started by publishing an ingestion request carrying the stored
        // Uuid.
        await _ingestionEventPublisher.PublishDataSourceIngestionRequested(dataSource.Uuid);
    }

    public async Task<DataSourceRestartVm> Restart(Guid dataSourceGuid, TenantInfo tenant)
    {
        var dataSource = await _dataSourceRepository.GetVmById(dataSourceGuid, tenant.Id);

        if (dataSource.RuntimeTypeId == Shared.Enums.RuntimeTypeEnum.SelfHosted.Value)
        {
            // Self-hosted: persist a restart request for the source's own runtime.
            var requestedAt = TruncateToMilliseconds(_timeService.GetUtcNow());
            // requestedAt is cut to whole milliseconds before it is stored and returned, so the
            // caller gets exactly the stored value; for example, ticks ending in 1234567 become
            // 1230000, because 1234567 % 10000 = 4567 is dropped.
            await _dataSourceRepository.RequestRestart(dataSourceGuid, tenant.Id, tenant.Ident, requestedAt);
            return new DataSourceRestartVm(requestedAt, PendingUntilRuntimeRuns: true);
        }

        // Cloud-scanned: publish a restart event the cloud Worker consumes.
        await _ingestionEventPublisher.PublishDataSourceRestartRequest(dataSource.Uuid);
        // No stored request time exists for cloud restarts, so PendingUntilRuntimeRuns is false and
        // RestartRequestedAt null.
        return new DataSourceRestartVm(RestartRequestedAt: null, PendingUntilRuntimeRuns: false);
    }

    /// <summary>
    /// Truncates to millisecond precision so the stored value round-trips exactly.
    /// </summary>
    private static DateTime TruncateToMilliseconds(DateTime value)
        => new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerMillisecond), value.Kind);

    private async Task<Worker> GetSuitableWorker(Guid dataSourceGuid)
    {
        // An existing assignment wins, so a source keeps its worker across updates.
        var worker = await _workerRepository.GetByDataSourceUuid(dataSourceGuid);
        if (worker != null)
        {
            return worker;
        }

        var workers = await _workerRepository.GetAll();
        var workerDataSourceCount = await _workerRepository.GetDataSourceCountPerWorker();
        // Workers below 20 sources are sorted busiest first, which fills a partly loaded worker
        // before using emptier ones; with counts A=20, B=12 and C=5 the pick is B.
        var workerId = workerDataSourceCount.OrderByDescending(x => x.DataSourceCount).Where(x => x.DataSourceCount < 20).Select(x => x.WorkerId).FirstOrDefault();

        // FirstOrDefault yields 0 when every listed worker already has 20 or more sources.
        if (workerId == 0)
        {
            // When all are full, the least loaded worker is chosen; with counts A=25 and B=20 the
            // pick is B. First throws InvalidOperationException if the count list is empty.
            workerId = workerDataSourceCount.OrderBy(x => x.DataSourceCount).Select(x => x.WorkerId).First();
        }

        // The id is mapped back to the full Worker from GetAll, and First throws if that list has
        // no worker with this id.
        return workers.First(x=>x.WorkerId == workerId);
    }
    
    
}
