/*
 * Guards the configured issuer: Validate returns it unchanged, or throws InvalidOperationException
 * when it is null, empty or whitespace.
 */
namespace Torlatro.Ingestion.Shared;

public static class AuthenticationIssuer
{
    public static string Validate(string issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer))
        {
            throw new InvalidOperationException(
                "Configuration 'Authentication:Issuer' is missing. Provide it via the Authentication__Issuer environment variable or a secret store.");
        }

        return issuer;
    }
}
