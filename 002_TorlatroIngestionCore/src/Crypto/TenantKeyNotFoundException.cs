namespace Torlatro.Ingestion.Core.Crypto;

/// <summary>
/// Thrown when a credential is E2:-encrypted but this service holds no data encryption key for
/// that tenant and key version. The tenant's Torlatro instance has to re-push its key.
/// </summary>
public sealed class TenantKeyNotFoundException : Exception
{
    /// <summary>
    /// The message names the tenant id and key version only, never key material, so it can be
    /// logged.
    /// </summary>
    public TenantKeyNotFoundException(int tenantId, int keyVersion)
        : base($"No credential key registered for tenant {tenantId}, key version {keyVersion}. " +
            "The tenant's Torlatro instance must re-push its key (PUT api/configuration/tenant/key).")
    {
    }
}
