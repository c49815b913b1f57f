/*
 * Immutable event record registered under the event type name data_source_updated. It implements
 * ITenantEvent and carries a data source's tenant, its connection identifiers and its
 * configuration held as strings.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

[EventType("data_source_updated", true)]
public sealed record DataSourceUpdated(
    TenantId Tenant,
    Identifier DataSource,
    Identifier Connection,
    string ConnectionName,
    string ConnectionDefinition,
    string DataSourceName,
    string DataSourceType,
    string DataSourceVersion,
    string Provider,
    string ConnectionType,
    string RuntimeType,
    string Schedule,
    string Format,
    string Settings,
    string Description) : ITenantEvent;
