/*
 * One partition of a Power BI table as deserialized from JSON, with its state, timestamps and the
 * source that feeds it.
 */
using Newtonsoft.Json;
using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class AnalyticServerPartition
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("mode")]
    public string? Mode { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("modifiedTime")]
    public DateTime ModifiedTime { get; set; }

    [JsonProperty("refreshedTime")]
    public DateTime RefreshedTime { get; set; }

    /// <summary>
    /// The JSON key "source" maps to this differently named property.
    /// </summary>
    [JsonProperty("source")]
    public AnalyticServerSource? AnalyticServerSource { get; set; }
}
