/*
 * Builds and reads versioned E2: credential envelopes with a data encryption key the caller
 * supplies. It also wraps and unwraps that key under a password-derived key for storage. SplitV2
 * checks the prefix and parses the version for both DecryptV2 and GetKeyVersion. Callers use the
 * version that EncryptV2 embeds to find the matching key again.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Crypto;

/// <summary>
/// Pure-static crypto helpers used by the tenant-credential path. No DI, no config reads, no
/// singletons.
///
/// AES-256-GCM with a 12-byte random nonce and a 16-byte tag, wrap key derived by PBKDF2 over
/// the service master secret.
///
/// Envelope: "E2:" + keyVersion + ":" + base64(nonce || ciphertext || tag). The tenant key is
/// stored as base64(salt || nonce || wrappedKey || tag) with no prefix.
/// </summary>
public static class TenantCredentialCrypto
{
    /// <summary>
    /// IsEncryptedValue still recognizes this prefix, but no method here decrypts it.
    /// </summary>
    public const string PrefixV1 = "E::";
    public const string PrefixV2 = "E2:";

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// Every WrapKey and UnwrapKey call runs 100,000 PBKDF2 rounds, so callers gain from caching
    /// unwrapped keys.
    /// </summary>
    private const int WrapIterations = 100_000;

    public static bool IsEncryptedValue(string value) =>
        value.StartsWith(PrefixV1, StringComparison.Ordinal) ||
        value.StartsWith(PrefixV2, StringComparison.Ordinal);

    public static string EncryptV2(string plaintext, byte[] dataEncryptionKey, int keyVersion)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        // The data encryption key must be 16, 24 or 32 bytes long, or AesGcm throws.
        using var aes = new AesGcm(dataEncryptionKey, TagSize);
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag);

        var envelope = new byte[NonceSize + cipherBytes.Length + TagSize];
        nonce.CopyTo(envelope, 0);
        cipherBytes.CopyTo(envelope, NonceSize);
        tag.CopyTo(envelope, NonceSize + cipherBytes.Length);

        // Example: version 3 and a 10-byte plaintext give a 38-byte envelope, written as "E2:3:"
        // followed by 52 Base64 characters.
        return $"{PrefixV2}{keyVersion}:{Convert.ToBase64String(envelope)}";
    }

    public static string DecryptV2(string value, byte[] dataEncryptionKey)
    {
        var (_, payload) = SplitV2(value);
        var envelope = Convert.FromBase64String(payload);
        // A 28-byte payload is accepted and yields an empty string. A wrong key or altered bytes
        // make Decrypt throw.
        if (envelope.Length < NonceSize + TagSize)
        {
            throw new FormatException("Malformed E2: envelope: payload too short");
        }

        var nonce = envelope.AsSpan(0, NonceSize);
        var tag = envelope.AsSpan(envelope.Length - TagSize, TagSize);
        var cipherBytes = envelope.AsSpan(NonceSize, envelope.Length - NonceSize - TagSize);
        var plainBytes = new byte[cipherBytes.Length];

        using var aes = new AesGcm(dataEncryptionKey, TagSize);
        aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    public static int GetKeyVersion(string v2Value) => SplitV2(v2Value).KeyVersion;

    public static string WrapKey(byte[] dataEncryptionKey, string masterSecret)
    {
        // Each call uses a fresh salt and nonce, so wrapping the same key twice gives two
        // different strings. Both unwrap with the same master secret.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var wrapKey = DeriveWrapKey(masterSecret, salt);

        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipherBytes = new byte[dataEncryptionKey.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(wrapKey, TagSize);
        aes.Encrypt(nonce, dataEncryptionKey, cipherBytes, tag);

        // For a 32-byte key the record is 16 + 12 + 32 + 16 = 76 bytes.
        var record = new byte[SaltSize + NonceSize + cipherBytes.Length + TagSize];
        salt.CopyTo(record, 0);
        nonce.CopyTo(record, SaltSize);
        cipherBytes.CopyTo(record, SaltSize + NonceSize);
        tag.CopyTo(record, SaltSize + NonceSize + cipherBytes.Length);

        return Convert.ToBase64String(record);
    }

    public static byte[] UnwrapKey(string wrapped, string masterSecret)
    {
        var record = Convert.FromBase64String(wrapped);
        if (record.Length < SaltSize + NonceSize + TagSize)
        {
            throw new FormatException("Malformed wrapped key: payload too short");
        }

        // The salt is copied into an array because DeriveWrapKey takes byte[]. The unwrapped key
        // is as long as whatever lies between the nonce and the tag.
        var salt = record.AsSpan(0, SaltSize).ToArray();
        var nonce = record.AsSpan(SaltSize, NonceSize);
        var tag = record.AsSpan(record.Length - TagSize, TagSize);
        var cipherBytes = record.AsSpan(SaltSize + NonceSize, record.Length - SaltSize - NonceSize - TagSize);
        var wrapKey = DeriveWrapKey(masterSecret, salt);
        var output = new byte[cipherBytes.Length];

        using var aes = new AesGcm(wrapKey, TagSize);
        aes.Decrypt(nonce, cipherBytes, tag, output);
        return output;
    }

    private static byte[] DeriveWrapKey(string masterSecret, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(masterSecret, salt, WrapIterations, HashAlgorithmName.SHA256, KeySize);
    }

    private static (int KeyVersion, string Payload) SplitV2(string value)
    {
        if (!value.StartsWith(PrefixV2, StringComparison.Ordinal))
        {
            throw new FormatException("Value is not an E2: envelope");
        }

        // Limiting the split to three parts keeps the payload whole. "E2:7:abc" gives version 7
        // and payload "abc", while "E2::abc" fails the integer parse.
        var parts = value.Split(':', 3);
        if (parts.Length != 3 || !int.TryParse(parts[1], out var keyVersion))
        {
            throw new FormatException("Malformed E2: envelope");
        }

        return (keyVersion, parts[2]);
    }
}
