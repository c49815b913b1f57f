/*
 * Identifies a data source and its tenant together with a webhook address and bearer token, both
 * settable only at initialisation.
 */
namespace Torlatro.Ingestion.Core.Ingestion;

public sealed class IngestionDataSourceWebhookVm
{
    public Guid Uuid { get; set; }

    public string? DataSourceIdentifier { get; set; }

    public string? DataSourceName { get; set; }

    public int TenantId { get; set; }

    public Guid TenantGuid { get; set; }

    public string? WebhookUrl { get; init; }

    public string? WebhookBearerToken { get; init; }
}
