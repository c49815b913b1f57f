/*
 * Carries a tenant's new key version number together with the WrappedKey string for that version.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

// purpose: Event reporting updated encryption key
namespace Torlatro.Ingestion.Communication.Events
{
    [EventType("tenant_key_updated", true)]
    public sealed record TenantKeyUpdated(TenantId Tenant, int KeyVersion, string WrappedKey) : ITenantEvent
    {
    }
}
