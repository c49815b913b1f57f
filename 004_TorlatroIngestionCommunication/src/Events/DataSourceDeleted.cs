/*
 * Declares an immutable tenant event naming a deleted data source.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

/// <summary>
/// The event tag string says worker_deleted, which differs from the record name.
/// </summary>
[EventType("data_source_worker_deleted")]
public sealed record DataSourceDeleted(TenantId Tenant, Guid DataSourceGuid) : ITenantEvent;
