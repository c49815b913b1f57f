/*
 * Returns a registered tenant's token, its identifier, the token's expiry time and the issuer.
 */
namespace Torlatro.Ingestion.Core.Registration;

public sealed record SelfRegisterResultVm(string TenantToken, Guid TenantUuid, DateTime ExpiresAt, string Issuer);
