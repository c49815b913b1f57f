using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Connection options for the `Google BigQuery` provider.
/// </summary>
public sealed class GoogleBigQueryProviderConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// GCP project of the connection.
    /// </summary>
    public string ProjectId { get; init; } = string.Empty;

    /// <summary>
    /// The service account key. Marked as sensitive information.
    /// </summary>
    [SensitiveInfo]
    public JObject ServiceAccountKey { get; init; } = new();

    /// <summary>
    /// The key object is written out as its JSON text.
    /// </summary>
    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        var properties = new CaseInsensitiveDictionary();
        properties.AddNotNull("ProjectId", ProjectId);
        properties.AddNotNull("ServiceAccountKey", ServiceAccountKey.ToString());
        return properties;
    }
}
