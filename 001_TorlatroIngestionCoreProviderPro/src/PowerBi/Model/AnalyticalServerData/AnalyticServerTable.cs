/*
 * One table of the Power BI model as read from JSON, grouping its columns, partitions, annotations
 * and hierarchies with visibility flags and timestamps.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class AnalyticServerTable
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Both timestamps default to DateTime.MinValue when their keys are missing.
    /// </summary>
    [JsonProperty("modifiedTime")]
    public DateTime ModifiedTime { get; set; }

    [JsonProperty("structureModifiedTime")]
    public DateTime StructureModifiedTime { get; set; }

    [JsonProperty("columns")]
    public List<AnalyticServerColumn>? Columns { get; set; }

    [JsonProperty("partitions")]
    public List<AnalyticServerPartition>? Partitions { get; set; }

    [JsonProperty("annotations")]
    public List<AnalyticServerAnnotation>? Annotations { get; set; }

    /// <summary>
    /// Nullable bools keep an absent flag apart from an explicit false.
    /// </summary>
    [JsonProperty("isHidden")]
    public bool? IsHidden { get; set; }

    [JsonProperty("isPrivate")]
    public bool? IsPrivate { get; set; }

    [JsonProperty("hierarchies")]
    public List<AnalyticServerHierarchy>? Hierarchies { get; set; }
}
