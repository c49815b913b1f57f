namespace Torlatro.Ingestion.Shared;

public static class CredentialMasterKey
{
    public const int MinimumLength = 32;

    public const string DevelopmentPlaceholder = "local-development-credential-master-key-0000";

    /// <summary>
    /// Throws a clear <see cref="InvalidOperationException"/> unless the credential
    /// master key is present, at least <see cref="MinimumLength"/> characters, and not
    /// the committed <see cref="DevelopmentPlaceholder"/> value.
    /// </summary>
    public static string Validate(string masterKey)
    {
        if (string.IsNullOrWhiteSpace(masterKey) || masterKey.Length < MinimumLength || masterKey == DevelopmentPlaceholder)
        {
            throw new InvalidOperationException(
                $"Configuration 'CredentialEncryption:MasterKey' is missing, shorter than {MinimumLength} characters, or set to the committed development placeholder. Provide a real key " +
                "via the CredentialEncryption__MasterKey environment variable or a secret store; it must never be committed to source control.");
        }

        return masterKey;
    }
}
