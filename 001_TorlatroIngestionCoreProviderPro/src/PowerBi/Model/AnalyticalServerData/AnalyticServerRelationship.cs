/*
 * A relationship between two Power BI tables read from JSON, naming the table and column on each
 * side plus its state and timestamps.
 */
using Newtonsoft.Json;
using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class AnalyticServerRelationship
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Each side is given as plain name strings rather than object references, and stays null if
    /// the JSON omits it.
    /// </summary>
    [JsonProperty("fromTable")]
    public string? FromTable { get; set; }

    [JsonProperty("fromColumn")]
    public string? FromColumn { get; set; }

    [JsonProperty("toTable")]
    public string? ToTable { get; set; }

    [JsonProperty("toColumn")]
    public string? ToColumn { get; set; }

    [JsonProperty("joinOnDateBehavior")]
    public string? JoinOnDateBehavior { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("modifiedTime")]
    public DateTime ModifiedTime { get; set; }

    [JsonProperty("refreshedTime")]
    public DateTime RefreshedTime { get; set; }
}
