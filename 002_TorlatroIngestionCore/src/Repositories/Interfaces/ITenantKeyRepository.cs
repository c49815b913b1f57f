/*
 * Declares per-tenant keys by version: upserting a raw key or a wrapped string, reading the latest
 * wrapped key, and fetching a raw key synchronously.
 */
namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface ITenantKeyRepository
{
    Task<string> Upsert(int tenantId, int keyVersion, byte[] dataEncryptionKey);
    Task UpsertWrapped(int tenantId, int keyVersion, string wrappedKey);
    Task<(int KeyVersion, string WrappedKey)?> GetLatestWrapped(int tenantId);
    byte[] GetDataEncryptionKey(int tenantId, int keyVersion);
}
