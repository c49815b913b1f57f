/*
 * Immutable data for one webhook delivery: target URL, bearer token, tenant and ingestion
 * identifiers, optional JSON payloads, and the attempt count.
 */
namespace Torlatro.Ingestion.Core.ExternalClient;

public sealed record PendingCallback(
    int IngestionId,
    Guid IngestionUuid,
    int TenantId,
    string TenantIdentifier,
    string WebhookUrl,
    string BearerToken,
    int IngestionStateId,
    DateTime IngestionCreatedAt,
    string? MetadataJson,
    string? PropertiesJson,
    Guid DataSourceUuid,
    int Attempts,
    Guid TenantUuid,
    DateTime ClaimToken,
    Guid? CorrelationId = null,
    bool TenantHasJwkSet = false,
    bool TenantJwkSetVerified = false);
