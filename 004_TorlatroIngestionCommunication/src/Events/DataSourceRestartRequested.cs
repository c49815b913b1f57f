/*
 * Declares an immutable tenant event requesting a restart of one data source, with an optional
 * correlation id.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("data_source_restart_requested")]
public sealed record DataSourceRestartRequested(TenantId Tenant, Guid DataSourceGuid, Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent;
