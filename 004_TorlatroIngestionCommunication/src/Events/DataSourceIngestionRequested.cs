/*
 * Declares an immutable tenant event requesting ingestion of a data source, optionally linked by a
 * correlation id.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

/// <summary>
/// Callers may omit CorrelationId, which then stays null.
/// </summary>
[EventType("data_source_ingestion_requested")]
public sealed record DataSourceIngestionRequested(TenantId Tenant, Guid DataSourceGuid, Guid? CorrelationId = null)
    : ITenantEvent, ICorrelatedEvent;
