/*
 * Declares registering a tenant's versioned data encryption key and replicating the latest key to
 * a worker identifier.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface ITenantKeyService
{
    Task Register(TenantInfo tenant, int keyVersion, byte[] dataEncryptionKey);
    Task ReplicateLatest(TenantInfo tenant, string workerIdent);
}
