namespace Torlatro.Ingestion.Shared.Common;
/// <summary>
/// Strategy for loading <see cref="TenantInfo"/> by tenant guid.
/// </summary>
public interface ITenantCache
{
    /// <summary>
    /// Returns tenant metadata for <paramref name="tenantGuid"/>.
    /// </summary>
    /// <param name="tenantGuid">Tenant guid from the ingestion payload.</param>
    /// <returns>Tenant info, including id and URL used for cross-service calls.</returns>
    public Task<TenantInfo> Get(Guid tenantGuid);
    public Task<TenantInfo> Find(Guid tenantGuid);
    /// <summary>
    /// Remove returns nothing, so callers cannot tell whether an entry existed.
    /// </summary>
    public void Remove(Guid tenantGuid);
}
