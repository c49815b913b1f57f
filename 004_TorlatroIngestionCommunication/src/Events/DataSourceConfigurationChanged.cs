/*
 * Declares an immutable tenant event naming a data source whose configuration changed, tagged with
 * a string event name.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("data_source_configuration_changed")]
public sealed record DataSourceConfigurationChanged(TenantId Tenant, Guid DataSourceGuid) : ITenantEvent;
