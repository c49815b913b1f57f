/*
 * Event reporting a deleted tenant, implemented as IEvent rather than ITenantEvent.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("tenant_deleted", true)]
public sealed record TenantDeleted(TenantId Tenant) : IEvent;
