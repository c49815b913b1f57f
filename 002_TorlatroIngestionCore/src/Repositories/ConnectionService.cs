/*
 * Saves a connection and then tells each worker behind its data sources about the change. The
 * connection is written first, then read back as a view model, which throws before any worker is
 * contacted if it cannot be found. For each worker name, the latest tenant key is replicated
 * before the update event is published.
 */
using Torlatro.Ingestion.Communication.Events.Publisher;
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class ConnectionService : IConnectionService
{
    private readonly IConnectionRepository _connectionRepository;
    private readonly IIngestionEventPublisher _ingestionEventPublisher;
    private readonly ITenantKeyService _tenantKeyService;

    public ConnectionService(
        IConnectionRepository connectionRepository,
        IIngestionEventPublisher ingestionEventPublisher,
        ITenantKeyService tenantKeyService)
    {
        _connectionRepository = connectionRepository;
        _ingestionEventPublisher = ingestionEventPublisher;
        _tenantKeyService = tenantKeyService;
    }

    /// <summary>
    /// Persists the connection and notifies all connected workers about the update.
    /// </summary>
    public async Task CreateOrUpdate(
        TenantInfo tenant,
        Guid connectionGuid,
        ConnectionInputVm input)
    {
        await _connectionRepository.CreateOrUpdate(tenant.Guid, connectionGuid, input);
        // Get reads only Active connections, so this read-back also checks that the saved
        // connection is active.
        var connection = await _connectionRepository.Get(tenant.Id, connectionGuid);

        var connectedWorkers = await _connectionRepository.GetConnectedDataSourceWorkers(tenant.Id, connectionGuid);

        // Workers are handled one at a time, so a failure partway leaves earlier workers already
        // notified. A name that appears once per data source is handled that many times.
        foreach (var workerIdent in connectedWorkers)
        {
            // The key is replicated before the event, which holds for each worker.
            await _tenantKeyService.ReplicateLatest(tenant, workerIdent);

            await _ingestionEventPublisher.PublishConnectionUpdated(
                workerIdent,
                EventFactory.CreateConnectionUpdated(tenant.Guid, tenant.Ident, connection));
        }
    }
}
