/*
 * Mutable carrier of one data source's identity, tenant, provider and format name, its own and
 * default connection options and settings, restart request time and webhook target.
 * IngestionInputVm reads it to build a run's input. Settings are copied case-insensitively there
 * and the format name is parsed, while connection options are passed through as given.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Ingestion;

public sealed class IngestionDataSourceVm
{
    public int DataSourceId { get; set; }

    public int DataSourceStateId { get; set; }

    public Guid Uuid { get; set; }

    public string? TenantIdentifier { get; set; }

    public string? DataSourceIdentifier { get; set; }

    public string? DataSourceName { get; set; }

    public string? ProviderKey { get; set; }

    public string? IngestionFormat { get; set; }

    public IReadOnlyDictionary<string, object>? ConnectionOptions { get; set; }

    public IReadOnlyDictionary<string, object>? Settings { get; set; }

    public IReadOnlyDictionary<string, object>? DefaultConnectionOptions { get; set; }

    public IReadOnlyDictionary<string, object>? DefaultSettings { get; set; }

    public Guid TenantGuid { get; set; }

    public int RuntimeTypeId { get; set; }

    public DateTime? RestartRequestedAt { get; set; }

    public string? WebhookUrl { get; init; }
    public string? WebhookBearerToken { get; init; }
}
