/*
 * Encrypts webhook tokens with AES-GCM under a key derived per tenant from the configured master
 * key. It uses the same envelope layout as SigningKeyProtector but with the EWT1: prefix. Protect
 * and Unprotect must be given the same tenant GUID, because each call derives the key from it.
 */
using System.Security.Cryptography;
using System.Text;
using Torlatro.Ingestion.Core.Configuration;

namespace Torlatro.Ingestion.Core.Crypto;

public sealed class WebhookTokenProtector : IWebhookTokenProtector
{
    public const string Prefix = "EWT1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private static readonly byte[] Info = Encoding.UTF8.GetBytes("torlatro.ingestion.webhook-token.v1");

    private readonly byte[] _masterSecret;

    public WebhookTokenProtector(CredentialEncryptionSettings settings)
    {
        _masterSecret = Encoding.UTF8.GetBytes(settings.MasterKey);
    }

    public string Protect(string plaintext, Guid tenantUuid)
    {
        var key = DeriveKey(tenantUuid);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag);

        // Example: a 40-byte token gives a 68-byte envelope, which is 92 Base64 characters and 97
        // with the prefix.
        var envelope = new byte[NonceSize + cipherBytes.Length + TagSize];
        nonce.CopyTo(envelope, 0);
        cipherBytes.CopyTo(envelope, NonceSize);
        tag.CopyTo(envelope, NonceSize + cipherBytes.Length);

        return Prefix + Convert.ToBase64String(envelope);
    }

    public string Unprotect(string storedValue, Guid tenantUuid)
    {
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // A value without the prefix is handed back unchanged, so tokens stored as plain text
            // still read.
            return storedValue;
        }

        var envelope = Convert.FromBase64String(storedValue[Prefix.Length..]);
        if (envelope.Length < NonceSize + TagSize)
        {
            throw new FormatException("Malformed EWT1: envelope: payload too short");
        }

        var key = DeriveKey(tenantUuid);
        var nonce = envelope.AsSpan(0, NonceSize);
        var tag = envelope.AsSpan(envelope.Length - TagSize, TagSize);
        var cipherBytes = envelope.AsSpan(NonceSize, envelope.Length - NonceSize - TagSize);
        var plainBytes = new byte[cipherBytes.Length];

        using var aes = new AesGcm(key, TagSize);
        // Altered bytes, or a tenant GUID other than the one used by Protect, make Decrypt throw
        // instead of returning text.
        aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private byte[] DeriveKey(Guid tenantUuid)
    {
        // The 16 bytes from Guid.ToByteArray act as the HKDF salt, so each tenant gets its own
        // 32-byte key.
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            _masterSecret,
            KeySize,
            tenantUuid.ToByteArray(),
            Info);
    }
}
