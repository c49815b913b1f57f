/*
 * Tenant event record registered as ingestion_finished that reports a data source's run id,
 * metadata, state and log records. Properties and CorrelationId default to null when a constructor
 * call leaves them out.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("ingestion_finished", true)]
public sealed record IngestionFinished(
    Guid DataSourceGuid,
    int IngestionRunId,
    string Metadata,
    string State,
    IReadOnlyCollection<IngestionLogRecord> Logs,
    TenantId Tenant,
    string? Properties = null,
    Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent;
