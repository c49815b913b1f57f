/*
 * Turns ingestion, configuration and tenant lifecycle calls into event records and hands them to
 * the shared event publisher. Each method writes either to the scheduler stream or to one worker's
 * stream, which IngestionStreamType.Worker.Basic derives from the worker identifier. The tenant
 * comes from the ambient tenant context unless the caller passes one. The correlation id is read
 * from the correlation context when the method runs. Every method returns the publish task without
 * awaiting it, so failures surface only to callers that await the result.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events.Publisher;

public sealed class IngestionEventPublisher : IIngestionEventPublisher
{
    /// <summary>
    /// Does the actual sending; this class only chooses the stream and builds the payload.
    /// </summary>
    private readonly IEventPublisher _eventPublisher;
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Supplies the optional correlation id stamped on run and request events.
    /// </summary>
    private readonly IIngestionCorrelationContext _correlationContext;

    public IngestionEventPublisher(IEventPublisher eventPublisher, ITenantContext tenantContext, IIngestionCorrelationContext correlationContext)
    {
        _eventPublisher = eventPublisher;
        _tenantContext = tenantContext;
        _correlationContext = correlationContext;
    }

    /// <summary>
    /// Evaluated on each access, so an event carries whatever id is current when its method runs,
    /// and null is passed through unchanged.
    /// </summary>
    private Guid? CorrelationId => _correlationContext.Current;

    public Task PublishIngestionFinished(Guid dataSourceGuid, int ingestionRunId, string metadata, string state, IReadOnlyCollection<IngestionLogRecord> logs, TenantId? tenant = null, string? properties = null)
    {
        // An explicit tenant takes precedence, and the context is read only when it is null, which
        // lets callers without an ambient tenant still publish.
        var finished = new IngestionFinished(dataSourceGuid, ingestionRunId, metadata, state, logs, tenant ?? _tenantContext.Current.ToTenantId(), properties, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.IngestionFinished, finished);
    }

    public Task PublishIngestionStarted(Guid dataSourceGuid, int ingestionRunId, TenantId? tenant = null)
    {
        // The tenant comes first here, while IngestionFinished takes it after the logs, so
        // positional arguments must follow each record's own order.
        var started = new IngestionStarted(tenant ?? _tenantContext.Current.ToTenantId(), dataSourceGuid, ingestionRunId, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.IngestionStarted, started);
    }

    /// <summary>
    /// Always uses the context tenant and attaches no correlation id, unlike the run events.
    /// </summary>
    public Task PublishWorkerConfigurationUpdate(MetaConfiguration input, string workerIdent)
    {
        var update = new MetaConfigurationWorkerUpdate(_tenantContext.Current.ToTenantId(), input);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), update);
    }

    public Task PublishConfigurationUpdated(int baseConfigurationId)
    {
        var update = new MetaConfigurationUpdated(_tenantContext.Current.ToTenantId(), baseConfigurationId);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, update);
    }

    public Task PublishEnvConfigurationReloadRequested()
    {
        // The timestamp is taken in UTC at publish time, and the request carries no tenant or
        // correlation id.
        var request = new EnvConfigurationReloadRequested(DateTimeOffset.UtcNow);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, request);
    }

    public Task PublishWorkerEnvConfigurationReload(string workerIdent, EnvConfigurationReloadRequested request)
    {
        // Forwards the caller's request object, so the worker receives the scheduler's original
        // timestamp.
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), request);
    }

    public Task PublishDataSourceConfigurationChanged(Guid dataSourceGuid)
    {
        var changed = new DataSourceConfigurationChanged(_tenantContext.Current.ToTenantId(), dataSourceGuid);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, changed);
    }

    public Task PublishDataSourceIngestionRequested(Guid dataSourceGuid)
    {
        var request = new DataSourceIngestionRequested(_tenantContext.Current.ToTenantId(), dataSourceGuid, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, request);
    }

    public Task PublishDataSourceRestartRequest(Guid dataSourceGuid)
    {
        var request = new DataSourceRestartRequested(_tenantContext.Current.ToTenantId(), dataSourceGuid, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, request);
    }

    public Task PublishExternalIngestionRequested(string file, string container, Guid dataSourceGuid, TenantId? tenant = null, bool restart = false)
    {
        // Resolves the tenant once before building the record, which matches the null handling in
        // PublishIngestionFinished.
        tenant ??= _tenantContext.Current.ToTenantId();

        var request = new DataSourceExternalIngestionRequested(tenant, file, container, dataSourceGuid, restart, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, request);
    }

    /// <summary>
    /// Scheduling methods require the tenant explicitly and never consult the context.
    /// </summary>
    public Task PublishIngestionScheduled(TenantId tenant, Guid dataSourceGuid, int ingestionRunId, string workerIdent)
    {
        var scheduled = new IngestionScheduled(tenant, dataSourceGuid, ingestionRunId, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), scheduled);
    }

    public Task PublishExternalIngestionScheduled(TenantId tenant, DataSourceExternalIngestionRequested input, int ingestionRunId, string workerIdent)
    {
        // Embeds the whole original request, so the worker gets the file, container and restart
        // flag without a second lookup.
        var scheduled = new ExternalIngestionScheduled(tenant, input, ingestionRunId, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), scheduled);
    }

    public Task PublishDataSourceRestartScheduled(TenantId tenant, Guid dataSourceGuid, int ingestionRunId, string workerIdent)
    {
        var scheduled = new DataSourceRestartScheduled(tenant, dataSourceGuid, ingestionRunId, CorrelationId);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), scheduled);
    }

    public Task PublishTenantDeleted(TenantId tenant)
    {
        // Tenant lifecycle events carry only the tenant, with no correlation id. The scheduler and
        // worker variants differ only in their target stream.
        var deleted = new TenantDeleted(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, deleted);
    }

    public Task PublishWorkerTenantDeleted(TenantId tenant, string workerIdent)
    {
        var deleted = new TenantDeleted(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), deleted);
    }

    public Task PublishTenantDeactivated(TenantId tenant)
    {
        var deactivated = new TenantDeactivated(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, deactivated);
    }

    public Task PublishWorkerTenantDeactivated(TenantId tenant, string workerIdent)
    {
        var deactivated = new TenantDeactivated(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), deactivated);
    }

    public Task PublishTenantReactivated(TenantId tenant)
    {
        var reactivated = new TenantReactivated(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Scheduler, reactivated);
    }

    public Task PublishWorkerTenantReactivated(TenantId tenant, string workerIdent)
    {
        var reactivated = new TenantReactivated(tenant);
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), reactivated);
    }

    public Task PublishConnectionUpdated(string workerIdent, ConnectionUpdated connectionUpdated)
    {
        // Prebuilt events from here on are forwarded unchanged, so their tenant and correlation
        // fields are whatever the caller set.
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), connectionUpdated);
    }

    public Task PublishTenantKeyUpdated(string workerIdent, TenantKeyUpdated tenantKeyUpdated)
    {
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), tenantKeyUpdated);
    }

    public Task PublishDataSourceUpdated(string workerIdent, DataSourceUpdated dataSourceUpdated)
    {
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), dataSourceUpdated);
    }

    public Task PublishDataSourceDeleted(string workerIdent, DataSourceDeleted dataSourceDeleted)
    {
        return _eventPublisher.Publish(IngestionStreamType.Worker.Basic(workerIdent), dataSourceDeleted);
    }
}
