/*
 * Stores per-tenant data encryption keys as one row per tenant and key version, wrapping each key
 * under the master key from the settings before it reaches the database. Upsert wraps the raw key
 * and hands the result to UpsertWrapped, which first tries an in-place update and inserts only
 * when no row matched. If the insert fails, the entity is detached and the update is retried, so a
 * row written concurrently by another caller is overwritten. Reads either return the newest
 * version's wrapped text or unwrap one specific version back into raw key bytes.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class TenantKeyRepository<TContext> :
    RepositoryBase<TenantKey, TContext>, ITenantKeyRepository
    where TContext : DbContext
{
    private readonly CredentialEncryptionSettings _credentialEncryptionSettings;

    public TenantKeyRepository(
        TContext db,
        CredentialEncryptionSettings credentialEncryptionSettings,
        ITenantContext tenant) : base(db, tenant)
    {
        _credentialEncryptionSettings = credentialEncryptionSettings;
    }

    public async Task<string> Upsert(int tenantId, int keyVersion, byte[] dataEncryptionKey)
    {
        var wrapped = TenantCredentialCrypto.WrapKey(dataEncryptionKey, _credentialEncryptionSettings.MasterKey);
        await UpsertWrapped(tenantId, keyVersion, wrapped);
        // The wrapped text is returned so callers can publish it without wrapping the key again.
        return wrapped;
    }

    public async Task UpsertWrapped(int tenantId, int keyVersion, string wrapped)
    {
        // A non-zero count means the tenant/version row already existed and now holds the new
        // wrapped value, so no insert is needed.
        if (await UpdateWrappedKey(tenantId, keyVersion, wrapped) > 0)
            return;

        var entity = new TenantKey
        {
            TenantId = tenantId,
            KeyVersion = keyVersion,
            WrappedKey = wrapped,
        };
        Db.Add(entity);
        try
        {
            await Db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Detaching drops the failed insert from the change tracker, so a later
            // SaveChangesAsync on this context won't try it again.
            Db.Entry(entity).State = EntityState.Detached;
            // Assumes the failure came from that race; if the row still does not exist the
            // failure had another cause and is rethrown.
            if (await UpdateWrappedKey(tenantId, keyVersion, wrapped) == 0)
                throw;
        }
    }

    public async Task<(int KeyVersion, string WrappedKey)?> GetLatestWrapped(int tenantId)
    {
        // Versions 1, 2 and 3 yield version 3, and a tenant with no rows yields null.
        var row = await Query()
            .Where(x => x.TenantId == tenantId)
            .OrderByDescending(x => x.KeyVersion)
            .Select(x => new { x.KeyVersion, x.WrappedKey })
            .FirstOrDefaultAsync();

        return row is null ? null : (row.KeyVersion, row.WrappedKey);
    }

    private Task<int> UpdateWrappedKey(int tenantId, int keyVersion, string wrapped)
    {
        // ExecuteUpdateAsync runs directly in the database without the change tracker and returns
        // the affected row count, which UpsertWrapped uses as its existence check.
        return Query(true)
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.KeyVersion == keyVersion)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.WrappedKey, wrapped));
    }

    public byte[]? GetDataEncryptionKey(int tenantId, int keyVersion)
    {
        var wrapped = Query()
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.KeyVersion == keyVersion)
            .Select(x => x.WrappedKey)
            .FirstOrDefault();

        // An unknown tenant/version pair gives null rather than an exception.
        return wrapped is null
            ? null
            : TenantCredentialCrypto.UnwrapKey(wrapped, _credentialEncryptionSettings.MasterKey);
    }
}
