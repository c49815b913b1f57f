/*
 * Tenant event record registered as ingestion_scheduled that names a data source and its run id,
 * with CorrelationId left null unless given.
 */
using System;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("ingestion_scheduled", true)]
public sealed record IngestionScheduled(
    TenantId Tenant,
    Guid DataSourceGuid,
    int IngestionRunId,
    Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent;
