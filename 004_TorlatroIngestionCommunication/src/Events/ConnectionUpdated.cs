using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Communication.Events;

/// <summary>
/// Announces changed connection settings for one tenant to a worker using the connection.
/// </summary>
[EventType("connection_updated", true)]
public sealed record ConnectionUpdated(
    TenantId Tenant,
    Identifier Connection,
    string ConnectionName,
    string ConnectionDefinition,
    string Provider,
    string ConnectionType) : ITenantEvent;
