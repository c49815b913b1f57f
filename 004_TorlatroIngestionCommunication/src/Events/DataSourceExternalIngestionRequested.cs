/*
 * Declares an immutable tenant event requesting ingestion of a named file from a named container
 * for one data source.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

/// <summary>
/// Restart is a required flag; CorrelationId is optional and stays null when omitted.
/// </summary>
[EventType("data_source_external_ingestion_requested")]
public sealed record DataSourceExternalIngestionRequested(
    TenantId Tenant, 
    string File, 
    string Container,
    Guid DataSourceGuid, 
    bool Restart,
    Guid? CorrelationId = null) : ITenantEvent, ICorrelatedEvent;
