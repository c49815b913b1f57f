using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.AnalyticalServerData;

/// <summary>
/// Source definition for a partition.
/// </summary>
public sealed class AnalyticServerSource
{
    /// <summary>
    /// The type of source partition.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// The expression/query that defines the data source for this partition.
    /// </summary>
    [JsonProperty("expression")]
    public string Expression { get; set; }
}
