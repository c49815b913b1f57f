/*
 * Declares lookups of tenant migration flags by tenant Guid or by name.
 */
namespace Torlatro.Ingestion.Core.Migration;

public interface ITenantMigrationFlagCache
{
    Task<TenantMigrationFlags> Get(Guid tenantGuid);
    Task<TenantMigrationFlags> GetByName(string tenantName);
}
