/*
 * Tests the credential ciphers: the legacy E:: format read through the shared AES decryptor,
 * per-tenant E2 values whose data key is unwrapped with a master secret, and the prefixed webhook
 * token and signing key protectors. Tenant context and key repository inputs come from Fake
 * proxies that answer only the members each test calls.
 */
using System.Security.Cryptography;
using System.Text;
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Tests;

public class CryptoTests
{
    /// <summary>
    /// One legacy decryptor is shared by every test, and the tenant cipher falls back to it for
    /// values that are not E2.
    /// </summary>
    private static readonly IDecryptor Legacy = new AesDecryptor(new InMemoryCryptographyKeyProvider());

    [Fact]
    public void LegacyCipher_DecryptsAnEValueMadeWithTheSharedKey_AndRefusesE2()
    {
        // E:: format: AES-256-CBC, key = PBKDF2-SHA1(SHA-512(shared key), no salt, 1000), IV after the ciphertext.
        var password = SHA512.HashData(Encoding.UTF8.GetBytes("<CRYPTOGRAPHY_KEY>"));
        using var aes = Aes.Create();
        // The 64-byte SHA-512 digest is stretched with an empty salt and 1000 SHA-1 rounds into a
        // 32-byte AES-256 key.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, ReadOnlySpan<byte>.Empty, 1000, HashAlgorithmName.SHA1, 32);
        var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes("db-pässword"), aes.IV);
        // For example, the text's 12 UTF-8 bytes pad to one 16-byte block, so 16 ciphertext bytes
        // plus the 16-byte IV give 32 bytes, which is 44 Base64 characters after the prefix.
        var value = "E::" + Convert.ToBase64String([.. cipherText, .. aes.IV]);

        var cipher = new LegacyCredentialCipher(Legacy);

        Assert.Equal("db-pässword", cipher.Decrypt(value));
        Assert.Throws<NotSupportedException>(() => cipher.Decrypt("E2:1:AAAA"));
    }

    [Fact]
    public void TenantCipher_DecryptsE2WithTheTenantsUnwrappedKey()
    {
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var wrapped = TenantCredentialCrypto.WrapKey(dataKey, "master-secret");
        var value = TenantCredentialCrypto.EncryptV2("s3cr:et", dataKey, 2);
        // The key repository answers only tenant 7 at key version 2, the version that the value
        // carries after its E2 prefix.
        var cipher = new TenantCredentialCipher(Tenant(7), KeysOf(7, 2, wrapped, "master-secret"), Legacy);

        Assert.StartsWith("E2:2:", value);
        Assert.True(TenantCredentialCrypto.IsEncryptedValue(value));
        Assert.Equal("s3cr:et", cipher.Decrypt(value));
        // Not E2: the legacy decryptor takes it.
        Assert.Equal("old", cipher.Decrypt(new AesDecryptor(new InMemoryCryptographyKeyProvider()).Encrypt("old")));
    }

    [Fact]
    public void TenantCipher_FailsForAnotherTenant_AnotherMasterKey_OrAnAlteredValue()
    {
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var wrapped = TenantCredentialCrypto.WrapKey(dataKey, "master-secret");
        var value = TenantCredentialCrypto.EncryptV2("s3cret", dataKey, 1);

        // Tenant 8 gets null from the repository, which the cipher must report as a missing tenant
        // key.
        Assert.Throws<TenantKeyNotFoundException>(
            () => new TenantCredentialCipher(Tenant(8), KeysOf(7, 1, wrapped, "master-secret"), Legacy).Decrypt(value));
        Assert.ThrowsAny<CryptographicException>(() => TenantCredentialCrypto.UnwrapKey(wrapped, "other-secret"));

        var envelope = Convert.FromBase64String(value["E2:1:".Length..]);
        // Flipping the lowest bit of the last envelope byte must make decryption fail rather than
        // return altered text.
        envelope[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(
            () => TenantCredentialCrypto.DecryptV2("E2:1:" + Convert.ToBase64String(envelope), dataKey));
        // A version part that is not a number fails as a format error.
        Assert.Throws<FormatException>(() => TenantCredentialCrypto.DecryptV2("E2:x:AAAA", dataKey));
    }

    [Fact]
    public void WebhookTokenProtector_RoundTripsPerTenant_AndPassesPlainTokensThrough()
    {
        var protector = new WebhookTokenProtector(new CredentialEncryptionSettings("master-secret"));
        var tenant = Guid.NewGuid();

        var stored = protector.Protect("refresh-token", tenant);

        Assert.StartsWith("EWT1:", stored);
        Assert.Equal("refresh-token", protector.Unprotect(stored, tenant));
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(stored, Guid.NewGuid()));
        // Values without the EWT1: prefix come back unchanged, unlike the signing key protector,
        // which refuses them.
        Assert.Equal("plain-token", protector.Unprotect("plain-token", tenant));
    }

    [Fact]
    public void SigningKeyProtector_RoundTripsPerKid_AndRefusesUnprefixedValues()
    {
        var protector = new SigningKeyProtector(new CredentialEncryptionSettings("master-secret"));

        var stored = protector.Protect("MIGHAgEAMBMGByqGSM49", "kid-1");

        Assert.StartsWith("ESK1:", stored);
        Assert.Equal("MIGHAgEAMBMGByqGSM49", protector.Unprotect(stored, "kid-1"));
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(stored, "kid-2"));
        Assert.Throws<FormatException>(() => protector.Unprotect("MIGHAgEAMBMGByqGSM49", "kid-1"));
    }

    private static ITenantContext Tenant(int id) =>
        Fake<ITenantContext>.Of(("get_Current", _ => new TenantInfo { Id = id, Ident = "tenant" + id }));

    private static ITenantKeyRepository KeysOf(int tenantId, int keyVersion, string wrapped, string masterKey) =>
        Fake<ITenantKeyRepository>.Of(("GetDataEncryptionKey", args =>
            (int)args[0]! == tenantId && (int)args[1]! == keyVersion
                ? TenantCredentialCrypto.UnwrapKey(wrapped, masterKey)
                : null));
}
