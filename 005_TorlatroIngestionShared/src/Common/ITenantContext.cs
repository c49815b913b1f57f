namespace Torlatro.Ingestion.Shared.Common;
/// <summary>
/// Provides information about the di container's owner tenant.
/// </summary>
public interface ITenantContext
{
    /// <summary>
    /// A <see cref="TenantInfo"/> of the di container's owner.
    /// </summary>
    public TenantInfo Current { get; }
}
