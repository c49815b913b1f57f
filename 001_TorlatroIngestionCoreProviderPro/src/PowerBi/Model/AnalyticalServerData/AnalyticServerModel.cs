/*
 * Root of the Power BI model tree deserialized with Newtonsoft.Json, mapping camelCase JSON keys
 * to properties and holding the model's tables, cultures, annotations, data sources and
 * relationships.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class AnalyticServerModel
{
    [JsonProperty("culture")]
    public string? Culture { get; set; }

    [JsonProperty("dataAccessOptions")]
    public DataAccessOptions? DataAccessOptions { get; set; }

    [JsonProperty("defaultPowerBIDataSourceVersion")]
    public string? DefaultPowerBiDataSourceVersion { get; set; }

    [JsonProperty("sourceQueryCulture")]
    public string? SourceQueryCulture { get; set; }

    /// <summary>
    /// Not nullable, so an absent key leaves DateTime.MinValue rather than null.
    /// </summary>
    [JsonProperty("modifiedTime")]
    public DateTime ModifiedTime { get; set; }

    [JsonProperty("structureModifiedTime")]
    public DateTime StructureModifiedTime { get; set; }

    /// <summary>
    /// Lists stay null, not empty, when their key is missing, so readers must check before
    /// iterating.
    /// </summary>
    [JsonProperty("tables")]
    public List<AnalyticServerTable>? Tables { get; set; }

    [JsonProperty("cultures")]
    public List<AnalyticServerCulture>? Cultures { get; set; }

    [JsonProperty("annotations")]
    public List<AnalyticServerAnnotation>? Annotations { get; set; }

    [JsonProperty("dataSources")]
    public List<AnalyticServerDatasource>? DataSources { get; set; }

    [JsonProperty("relationships")]
    public List<AnalyticServerRelationship>? Relationships { get; set; }
}
