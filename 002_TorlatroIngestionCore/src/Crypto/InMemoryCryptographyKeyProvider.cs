namespace Torlatro.Ingestion.Core.Crypto;

/// <summary>
/// Shared secret used as the passphrase key for legacy E:: credential values.
/// </summary>
public class InMemoryCryptographyKeyProvider : ICryptographyKeyProvider
{
    private const string Key = "<CRYPTOGRAPHY_KEY>";

    /// <summary>
    /// Every call returns the same constant, so all instances derive identical keys.
    /// </summary>
    public string Get() => Key;
}
