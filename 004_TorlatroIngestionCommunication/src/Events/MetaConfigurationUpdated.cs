using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

// purpose: Event reporting updated meta configuration
[EventType("meta_configuration_updated", true)]
public sealed record MetaConfigurationUpdated(TenantId Tenant, int BaseConfigurationId) : ITenantEvent
{
}
