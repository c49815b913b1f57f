namespace Torlatro.Ingestion.Shared;

public static class AuthenticationSecret
{
    public const int MinimumLength = 20;

    /// <summary>
    /// Throws a clear <see cref="InvalidOperationException"/> unless the signing secret is
    /// present and at least <see cref="MinimumLength"/> characters long.
    /// </summary>
    public static string Validate(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < MinimumLength)
        {
            throw new InvalidOperationException(
                $"Configuration 'Authentication:Secret' is missing or shorter than {MinimumLength} characters. Provide it via the Authentication__Secret environment variable or a " +
                "secret store; it must never be committed to source control.");
        }

        return secret;
    }
}
