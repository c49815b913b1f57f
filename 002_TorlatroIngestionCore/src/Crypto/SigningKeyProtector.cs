/*
 * Encrypts and decrypts a Base64 private key with AES-GCM under a key derived per kid from the
 * configured master key. Protect and Unprotect must be given the same kid, because each call
 * derives the key afresh with the kid mixed in.
 */
using System.Security.Cryptography;
using System.Text;
using Torlatro.Ingestion.Core.Configuration;

namespace Torlatro.Ingestion.Core.Crypto;

public sealed class SigningKeyProtector : ISigningKeyProtector
{
    public const string Prefix = "ESK1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// This HKDF info string binds the derived keys to this purpose; WebhookTokenProtector uses a
    /// different one.
    /// </summary>
    private static readonly byte[] Info = Encoding.UTF8.GetBytes("torlatro.ingestion.signing-key.v1");

    private readonly byte[] _masterSecret;

    public SigningKeyProtector(CredentialEncryptionSettings settings)
    {
        _masterSecret = Encoding.UTF8.GetBytes(settings.MasterKey);
    }

    public string Protect(string privateKeyPkcs8Base64, string kid)
    {
        var key = DeriveKey(kid);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plainBytes = Encoding.UTF8.GetBytes(privateKeyPkcs8Base64);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag);

        // The envelope is nonce, then ciphertext, then tag. A 100-byte key string gives 128 bytes,
        // which is 172 Base64 characters and 177 with the prefix.
        var envelope = new byte[NonceSize + cipherBytes.Length + TagSize];
        nonce.CopyTo(envelope, 0);
        cipherBytes.CopyTo(envelope, NonceSize);
        tag.CopyTo(envelope, NonceSize + cipherBytes.Length);

        return Prefix + Convert.ToBase64String(envelope);
    }

    public string Unprotect(string storedValue, string kid)
    {
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new FormatException("Malformed ESK1 envelope: missing prefix");
        }

        var envelope = Convert.FromBase64String(storedValue[Prefix.Length..]);
        // A 28-byte envelope is the smallest valid one and holds an empty ciphertext. A wrong kid
        // or altered bytes make Decrypt throw rather than return garbage.
        if (envelope.Length < NonceSize + TagSize)
        {
            throw new FormatException("Malformed ESK1 envelope: payload too short");
        }

        var key = DeriveKey(kid);
        var nonce = envelope.AsSpan(0, NonceSize);
        var tag = envelope.AsSpan(envelope.Length - TagSize, TagSize);
        var cipherBytes = envelope.AsSpan(NonceSize, envelope.Length - NonceSize - TagSize);
        var plainBytes = new byte[cipherBytes.Length];

        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private byte[] DeriveKey(string kid)
    {
        // The kid's UTF-8 bytes serve as the HKDF salt, giving a 32-byte AES-256 key.
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            _masterSecret,
            KeySize,
            Encoding.UTF8.GetBytes(kid),
            Info);
    }
}
