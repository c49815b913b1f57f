/*
 * Declares a parameterless source that returns a cryptography key as a string.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public interface ICryptographyKeyProvider
{
    string Get();
}
