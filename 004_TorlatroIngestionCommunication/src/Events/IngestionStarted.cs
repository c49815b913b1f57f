using System;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

// purpose: Event reporting started ingestion
[EventType("ingestion_started", true)]
public sealed record IngestionStarted(TenantId Tenant, Guid DataSourceGuid, int IngestionRunId, Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent
{
}
