namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Wire-stable authorization role names carried in JWT role claims and persisted
/// on ApiToken rows. Existing tokens and persisted rows depend on the exact strings.
/// </summary>
public static class AuthorizationRole
{
    /// <summary>
    /// Changing any value invalidates role claims in issued tokens and the roles stored on existing
    /// rows.
    /// </summary>
    public const string Admin = "admin";
    public const string Tenant = "tenant";
    public const string External = "external";
}
