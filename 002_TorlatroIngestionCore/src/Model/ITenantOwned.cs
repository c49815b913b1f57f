/*
 * Marks an entity as owned by a tenant through an integer TenantId.
 */
namespace Torlatro.Ingestion.Core.Model;

public interface ITenantOwned
{
    int TenantId { get; }
}
