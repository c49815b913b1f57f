/*
 * Declares one Decrypt operation that turns an encrypted string into a string.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public interface ITenantCredentialCipher
{
    string Decrypt(string encryptedValue);
}
