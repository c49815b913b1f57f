/*
 * Declares paired Protect and Unprotect operations on a private key string, each also taking a kid
 * string.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public interface ISigningKeyProtector
{
    string Protect(string privateKeyPkcs8Base64, string kid);
    string Unprotect(string storedValue, string kid);
}
