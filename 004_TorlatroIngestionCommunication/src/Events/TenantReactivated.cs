/*
 * Event carrying only a tenant id, registered under the type name tenant_reactivated.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("tenant_reactivated", true)]
public sealed record TenantReactivated(TenantId Tenant) : IEvent;
