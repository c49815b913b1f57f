using System;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

// purpose: Event reporting single planned run
[EventType("external_ingestion_scheduled", true)]
public sealed record ExternalIngestionScheduled(
TenantId Tenant,
DataSourceExternalIngestionRequested Input,
int IngestionRunId,
Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent
{
}
