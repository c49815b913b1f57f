/*
 * The source of a partition as read from JSON: a type string and its expression text.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class AnalyticServerSource
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("expression")]
    public string? Expression { get; set; }
}
