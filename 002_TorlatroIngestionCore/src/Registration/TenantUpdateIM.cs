namespace Torlatro.Ingestion.Core.Registration;

/// <summary>
/// Partial tenant update. Every field is optional: the service applies just
/// the ones present.
/// </summary>
public sealed class TenantUpdateIM 
{
    /// <summary>
    /// Null means the webhook URL is left unchanged; only a present value is applied.
    /// </summary>
    public string? WebhookUrl { get; set; }

    public string? WebhookToken { get; set; }

    public string? RefreshToken { get; set; }

    /// <summary>
    /// A <c>{"keys": [...]}</c> JWK set.
    /// </summary>
    public string? JwkSet { get; set; }

    /// <summary>
    /// Null leaves the tenant's version untouched.
    /// </summary>
    public int? VersionId { get; set; }
}
