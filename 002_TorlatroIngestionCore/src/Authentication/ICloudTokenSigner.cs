namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Mints the JWTs used to authenticate webhooks to a tenant.
/// </summary>
public interface ICloudTokenSigner
{
    /// <summary>
    /// The issuer URL carried on the iss claim of emitted tokens.
    /// </summary>
    string GetIssuer();

    /// <summary>
    /// The issuer URL a webhook token for a tenant must carry on its iss claim.
    /// </summary>
    string GetWebhookIssuer(bool pinnedToLegacyIssuer);

    /// <summary>
    /// Mints a JWT for verifying a webhook for the given tenant.
    /// <paramref name="tenantIdent"/> is the tenant's slug identifier.
    /// </summary>
    Task<string> MintWebhookToken(Guid tenantUuid, string tenantIdent, bool pinnedToLegacyIssuer = false);

    /// <summary>
    /// Creates a reusable, disposable <see cref="IWebhookTokenMinter"/> that mints many webhook
    /// tokens without re-resolving the signing key per token. Dispose the minter when done.
    /// </summary>
    Task<IWebhookTokenMinter> CreateWebhookTokenMinter();
}
