/*
 * Encrypts and decrypts text with AES-256 in CBC mode, using a key derived by PBKDF2 from the
 * SHA-512 digest of the provider's passphrase. Encrypt returns "E::" plus the Base64 of the
 * ciphertext followed by the 16-byte IV. Decrypt takes an optional prefix, decodes the Base64,
 * splits off the trailing IV and reverses the steps. Both directions must derive the key
 * identically: the same digest, an empty salt, 1000 iterations and HMAC-SHA1. Any mismatch
 * typically surfaces as a padding error in DecryptCbc.
 */
using System.Security.Cryptography;
using System.Text;
using Torlatro.Ingestion.Core.Infrastructure;

namespace Torlatro.Ingestion.Core.Crypto;

public sealed class AesDecryptor : IDecryptor
{
    public const string EncryptedPrefix = "E::";

    private const int Iterations = 1000;

    private readonly ICryptographyKeyProvider _cryptographyKeyProvider;

    public AesDecryptor(ICryptographyKeyProvider cryptographyKeyProvider)
    {
        _cryptographyKeyProvider = cryptographyKeyProvider;
    }

    /// <summary>
    ///     Decrypts an "E::"-prefixed (or bare) Base64 value whose IV is appended after the ciphertext.
    /// </summary>
    public string Decrypt(string encryptedValue)
    {
        // The slice length of 3 is the length of "E::", so "E::QUJD" becomes "QUJD". Unprefixed
        // input is decoded as is.
        var cipherText = encryptedValue.StartsWith(EncryptedPrefix)
            ? encryptedValue[3..]
            : encryptedValue;

        var key = _cryptographyKeyProvider.Get();
        var rawBytes = Encoding.UTF8.GetBytes(key);
        var hashedKey = SHA512.HashData(rawBytes);

        // Convert.FromBase64String throws FormatException when the remainder is not valid Base64.
        var decrypted = AesDecrypt(Convert.FromBase64String(cipherText), hashedKey);

        return Encoding.UTF8.GetString(decrypted);
    }

    // The last block of the cipher is the IV; the rest is the ciphertext.
    private static byte[] AesDecrypt(ReadOnlySpan<byte> cipher, byte[] passwordBytes)
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.BlockSize = 128;
        var ivByteSize = aes.BlockSize / 8;
        // ivByteSize is 128 / 8 = 16. For a 48-byte input, bytes 32–47 are the IV and bytes 0–31
        // are two cipher blocks. Input shorter than 16 bytes makes the slice throw.
        var iv = cipher[^ivByteSize..];
        var cipherOnly = cipher[..^ivByteSize];
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(
            passwordBytes,
            ReadOnlySpan<byte>.Empty,
            Iterations,
            HashAlgorithmName.SHA1,
            aes.KeySize / 8);

        return aes.DecryptCbc(cipherOnly, iv, PaddingMode.PKCS7);
    }


    public string Encrypt(string text)
    {
        // Already-prefixed text is returned unchanged, so encrypting a stored value twice does not
        // double-wrap it.
        if (text.StartsWith(EncryptedPrefix))
        {
            return text;
        }

        var rawBytes = Encoding.UTF8.GetBytes(text);
        var passwordBytes = Encoding.UTF8.GetBytes(_cryptographyKeyProvider.Get());
        // The raw 64-byte SHA-512 digest of the key is the PBKDF2 password, matching Decrypt.
        passwordBytes = SHA512.HashData(passwordBytes);

        var result = AesEncrypt(rawBytes, passwordBytes);

        return $"{EncryptedPrefix}{Convert.ToBase64String(result)}";
    }

    // Result is ciphertext followed by the IV.
    private static byte[] AesEncrypt(ReadOnlySpan<byte> text, byte[] passwordBytes)
    {
        using var memoryStream = new MemoryStream();
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.BlockSize = 128;
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(
            passwordBytes,
            ReadOnlySpan<byte>.Empty,
            Iterations,
            HashAlgorithmName.SHA1,
            aes.KeySize / 8);

        // Reading aes.IV on a fresh Aes instance yields a randomly generated IV. The same IV is
        // then appended so Decrypt can recover it.
        var encryptedText = aes.EncryptCbc(text, aes.IV);

        // Output length is the padded ciphertext plus 16. A 5-byte input gives 16 + 16 = 32 bytes.
        return encryptedText.Concat(aes.IV).ToArray();
    }
}
