using Torlatro.Ingestion.Core.Infrastructure;

namespace Torlatro.Ingestion.Core.Crypto;

/// <summary>
/// Decrypts legacy E::-encrypted credential values with the shared key. Values encrypted as E2:
/// cannot be read here and are rejected with an explicit error.
/// </summary>
public sealed class LegacyCredentialCipher : ITenantCredentialCipher
{
    private readonly IDecryptor _legacyDecryptor;

    public LegacyCredentialCipher(IDecryptor legacyDecryptor) => _legacyDecryptor = legacyDecryptor;

    /// <summary>
    /// Anything not starting with E2: goes to the legacy decryptor, E::-prefixed or bare. The check
    /// is ordinal and case-sensitive, so e2: falls through.
    /// </summary>
    public string Decrypt(string encryptedValue)
    {
        // An E2: credential is a configuration miss, not a generic decrypt failure; name it.
        return encryptedValue.StartsWith("E2:", StringComparison.Ordinal)
            ? throw new System.NotSupportedException(
                "E2:-encrypted credentials cannot be decrypted on the Integration Runtime. Provide plaintext values or ${ENV_VAR} placeholders in the local runtime configuration.")
            : _legacyDecryptor.Decrypt(encryptedValue);
    }
}
