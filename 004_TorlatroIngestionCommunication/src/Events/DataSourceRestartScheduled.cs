/*
 * Declares an immutable tenant event recording that a data source restart was scheduled for an
 * ingestion run.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

/// <summary>
/// The run is identified by an int, and CorrelationId stays null when omitted.
/// </summary>
[EventType("data_source_restart_scheduled")]
public sealed record DataSourceRestartScheduled(TenantId Tenant, Guid DataSourceGuid, int IngestionRunId, Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent;
