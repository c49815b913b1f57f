namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Host policy for runtime <see cref="Uri"/> egress (SSRF defence).
/// </summary>
public enum SsrfPolicy
{
    /// <summary>
    /// There are no explicit values, so LENIENT is 0, the default of an unset field.
    /// </summary>
    LENIENT,

    STRICT
}
