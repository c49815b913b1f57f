namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Stable, low-cardinality reason codes for authentication failures. Kept as plain
/// constants (not an enum) so the recorded value is the exact string.
/// </summary>
public static class AuthFailureReason
{
    /// <summary>
    /// These strings are recorded values, so renaming one splits the metric series.
    /// </summary>
    public const string UnknownKid = "unknown_kid";
    public const string Expired = "expired";
    public const string NotYetValid = "not_yet_valid";
    public const string BadAudience = "bad_audience";
    public const string BadIssuer = "bad_issuer";
    public const string BadSignature = "bad_signature";
    public const string Malformed = "malformed";
    public const string MissingToken = "missing_token";
    public const string TenantNotEnrolled = "tenant_not_enrolled";
    public const string TenantUnknown = "tenant_unknown";
    public const string TenantInactive = "tenant_inactive";
}
