/*
 * Declares a single Decrypt operation from an encrypted string to a string.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public interface IDecryptor
{
    string Decrypt(string encryptedValue);
}
