namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Mints webhook JWTs without re-resolving the signing key and the issuer/audience per token.
/// Bulk callers create one minter for the duration of their work and dispose it at the end.
/// </summary>
public interface IWebhookTokenMinter : IDisposable
{
    /// <summary>Mints a webhook token for the tenant. Synchronous — the key material is
    /// resolved once when the minter is created.</summary>
    string Mint(Guid tenantUuid, string tenantIdent, bool pinnedToLegacyIssuer = false);
}
