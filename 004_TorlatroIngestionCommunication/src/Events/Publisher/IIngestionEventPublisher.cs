/*
 * Each method publishes one kind of event and returns a Task, with targets given by a data source
 * Guid, a TenantId or a workerIdent string. Tenant is optional, defaulting to null, on the
 * ingestion started, finished and external-request methods, and required wherever else it appears.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events.Publisher;

/// <summary>
///     Publishes ingestion and worker control events.
/// </summary>
public interface IIngestionEventPublisher
{
    /// <summary>
    /// Finishing takes metadata, state and properties as strings plus the run's log records;
    /// properties defaults to null.
    /// </summary>
    Task PublishIngestionFinished(Guid dataSourceGuid, int ingestionRunId, string metadata, string state,
        IReadOnlyCollection<IngestionLogRecord> logs,
        TenantId? tenant = null, string properties = null);

    Task PublishIngestionStarted(Guid dataSourceGuid, int ingestionRunId,
        TenantId? tenant = null);

    Task PublishConfigurationUpdated(int baseConfigurationId);

    Task PublishEnvConfigurationReloadRequested();
    /// <summary>
    /// Takes an existing EnvConfigurationReloadRequested together with the identity of the worker
    /// it targets.
    /// </summary>
    Task PublishWorkerEnvConfigurationReload(string workerIdent, EnvConfigurationReloadRequested request);

    Task PublishDataSourceConfigurationChanged(Guid dataSourceGuid);
    Task PublishDataSourceIngestionRequested(Guid dataSourceGuid);

    Task PublishDataSourceRestartRequest(Guid dataSourceGuid);

    /// <summary>
    /// Takes file and container strings; restart defaults to false and tenant to null.
    /// </summary>
    Task PublishExternalIngestionRequested(string file, string container, Guid dataSourceGuid,
        TenantId? tenant = null, bool restart = false);

    /// <summary>
    /// Tenant lifecycle events come in pairs, a general one and a worker variant taking
    /// workerIdent, for deletion, deactivation and reactivation.
    /// </summary>
    Task PublishTenantDeleted(TenantId tenant);
    Task PublishWorkerTenantDeleted(TenantId tenant, string workerIdent);
    Task PublishTenantDeactivated(TenantId tenant);
    Task PublishWorkerTenantDeactivated(TenantId tenant, string workerIdent);

    Task PublishTenantReactivated(TenantId tenant);

    Task PublishWorkerTenantReactivated(TenantId tenant, string workerIdent);

    /// <summary>
    /// The scheduling methods all require a tenant, an ingestion run id and a workerIdent.
    /// </summary>
    Task PublishIngestionScheduled(TenantId tenant, Guid dataSourceGuid, int ingestionRunId, string workerIdent);

    Task PublishWorkerConfigurationUpdate(MetaConfiguration input, string workerIdent);

    Task PublishExternalIngestionScheduled(TenantId tenant, DataSourceExternalIngestionRequested input,
        int ingestionRunId,
        string workerIdent);

    Task PublishDataSourceRestartScheduled(TenantId tenant, Guid dataSourceGuid, int ingestionRunId,
        string workerIdent);

    /// <summary>
    /// These worker methods take workerIdent first, followed by the event object itself.
    /// </summary>
    Task PublishConnectionUpdated(string workerIdent, ConnectionUpdated connectionUpdated);

    Task PublishTenantKeyUpdated(string workerIdent, TenantKeyUpdated tenantKeyUpdated);

    Task PublishDataSourceUpdated(string workerIdent, DataSourceUpdated dataSourceUpdated);

    Task PublishDataSourceDeleted(string workerIdent, DataSourceDeleted dataSourceDeleted);
}
