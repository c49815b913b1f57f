/*
 * Event reporting a tenant's deactivation; it implements IEvent rather than ITenantEvent.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("tenant_deactivated", true)]
public sealed record TenantDeactivated(TenantId Tenant) : IEvent
{
}
