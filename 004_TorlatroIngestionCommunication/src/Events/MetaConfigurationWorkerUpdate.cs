/*
 * Event carrying a tenant's full meta configuration for workers, registered under the name
 * meta_configuration_worker_updated.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("meta_configuration_worker_updated", true)]
public sealed record MetaConfigurationWorkerUpdate(TenantId Tenant,
MetaConfiguration Configuration) : ITenantEvent
{
}
