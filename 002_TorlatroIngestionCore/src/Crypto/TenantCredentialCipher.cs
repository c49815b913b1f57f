/*
 * Sends each credential either to the legacy decryptor or to E2: decryption. For E2: values it
 * fetches the data encryption key for the current tenant and for the version parsed from the
 * value. Keys fetched once are reused for the life of the instance.
 */
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Crypto;

/// <summary>
/// Decrypts environment credentials. Values without the E2: prefix go through the legacy
/// decryptor, and E2: values are decrypted with the tenant's data encryption key for the key
/// version carried in the value.
/// </summary>
public sealed class TenantCredentialCipher : ITenantCredentialCipher
{
    private readonly ITenantContext _tenantContext;
    private readonly ITenantKeyRepository _tenantKeyRepository;
    private readonly IDecryptor _legacyDecryptor;

    /// <summary>
    /// Entries are never removed. A key that changes in the repository under an existing tenant and
    /// version keeps its cached value here.
    /// </summary>
    private readonly Dictionary<(int TenantId, int KeyVersion), byte[]> _dataEncryptionKeyCache = [];

    public TenantCredentialCipher(
        ITenantContext tenantContext,
        ITenantKeyRepository tenantKeyRepository,
        IDecryptor legacyDecryptor)
    {
        _tenantContext = tenantContext;
        _tenantKeyRepository = tenantKeyRepository;
        _legacyDecryptor = legacyDecryptor;
    }

    public string Decrypt(string encryptedValue)
    {
        if (!encryptedValue.StartsWith(TenantCredentialCrypto.PrefixV2, StringComparison.Ordinal))
        {
            return _legacyDecryptor.Decrypt(encryptedValue);
        }

        // The tenant comes from the ambient context, not from the value, so decryption must run
        // within that tenant's context.
        var tenantId = _tenantContext.Current.Id;
        var keyVersion = TenantCredentialCrypto.GetKeyVersion(encryptedValue);
        var dataEncryptionKey = GetDataEncryptionKey(tenantId, keyVersion);

        return TenantCredentialCrypto.DecryptV2(encryptedValue, dataEncryptionKey);
    }

    private byte[] GetDataEncryptionKey(int tenantId, int keyVersion)
    {
        if (_dataEncryptionKeyCache.TryGetValue((tenantId, keyVersion), out var cached))
        {
            return cached;
        }

        // A null from the repository becomes TenantKeyNotFoundException and nothing is cached, so
        // a later call repeats the lookup.
        var key = _tenantKeyRepository.GetDataEncryptionKey(tenantId, keyVersion)
            ?? throw new TenantKeyNotFoundException(tenantId, keyVersion);

        _dataEncryptionKeyCache[(tenantId, keyVersion)] = key;

        return key;
    }
}
