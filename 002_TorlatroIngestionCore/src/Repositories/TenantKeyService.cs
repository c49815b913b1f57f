/*
 * Registers tenant key versions and sends them to worker processes as TenantKeyUpdated events.
 * Register stores the key through the tenant key repository and then sends the returned wrapped
 * text to every worker the data source repository lists for the tenant. ReplicateLatest instead
 * sends only the newest stored version to one named worker. The events built here carry the
 * wrapped key, not the raw bytes.
 */
using Torlatro.Ingestion.Communication.Events;
using Torlatro.Ingestion.Communication.Events.Publisher;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class TenantKeyService : ITenantKeyService
{
    private readonly ITenantKeyRepository _tenantKeyRepository;
    private readonly IDataSourceRepository _dataSourceRepository;
    private readonly IIngestionEventPublisher _eventPublisher;

    public TenantKeyService(
        ITenantKeyRepository tenantKeyRepository,
        IDataSourceRepository dataSourceRepository,
        IIngestionEventPublisher eventPublisher)
    {
        _tenantKeyRepository = tenantKeyRepository;
        _dataSourceRepository = dataSourceRepository;
        _eventPublisher = eventPublisher;
    }

    public async Task Register(TenantInfo tenant, int keyVersion, byte[] dataEncryptionKey)
    {
        var wrappedKey = await _tenantKeyRepository.Upsert(tenant.Id, keyVersion, dataEncryptionKey);

        // Publishing runs only after the upsert returns, so an exception from storage means no
        // worker is notified.
        await Replicate(tenant, keyVersion, wrappedKey);
    }

    public async Task ReplicateLatest(TenantInfo tenant, string workerIdent)
    {
        var wrapped = await _tenantKeyRepository.GetLatestWrapped(tenant.Id);
        if (wrapped is null)
        {
            // A tenant with no stored key sends nothing to the worker.
            return;
        }

        await _eventPublisher.PublishTenantKeyUpdated(
            workerIdent,
            new TenantKeyUpdated(tenant.ToTenantId(), wrapped.Value.KeyVersion, wrapped.Value.WrappedKey));
    }

    private async Task Replicate(TenantInfo tenant, int keyVersion, string wrappedKey)
    {
        var workers = await _dataSourceRepository.GetTenantWorkers(tenant.Id);
        var tenantId = tenant.ToTenantId();

        // Workers are notified one at a time, so if one publish throws, the workers after it get
        // no event while the key stays stored.
        foreach (var workerIdent in workers)
        {
            await _eventPublisher.PublishTenantKeyUpdated(
                workerIdent,
                new TenantKeyUpdated(tenantId, keyVersion, wrappedKey));
        }
    }
}
