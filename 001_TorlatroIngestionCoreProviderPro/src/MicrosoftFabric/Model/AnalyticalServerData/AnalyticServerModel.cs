/*
 * Maps an analytical server model's metadata JSON onto classes with Newtonsoft.Json. The root
 * model holds tables, cultures, annotations, data sources and relationships; each table holds
 * columns, partitions, annotations and hierarchies; and each partition holds its source. Binding
 * follows the JsonProperty keys rather than the C# names, so each key must match the JSON exactly.
 */
using Newtonsoft.Json;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.AnalyticalServerData
{
    public sealed class AnalyticServerModel
    {
        [JsonProperty("culture")]
        public string Culture { get; set; }

        [JsonProperty("dataAccessOptions")]
        public DataAccessOptions DataAccessOptions { get; set; }

        [JsonProperty("defaultPowerBIDataSourceVersion")]
        public string DefaultPowerBiDataSourceVersion { get; set; }

        [JsonProperty("sourceQueryCulture")]
        public string SourceQueryCulture { get; set; }

        /// <summary>
        /// This is a plain DateTime, so an absent key leaves DateTime.MinValue instead of null.
        /// </summary>
        [JsonProperty("modifiedTime")]
        public System.DateTime ModifiedTime { get; set; }

        [JsonProperty("structureModifiedTime")]
        public System.DateTime StructureModifiedTime { get; set; }

        /// <summary>
        /// The lists have no initializer and stay null when their key is missing, so check them
        /// before enumerating.
        /// </summary>
        [JsonProperty("tables")]
        public List<AnalyticServerTable> Tables { get; set; }
        
        [JsonProperty("cultures")]
        public List<AnalyticServerCulture> Cultures { get; set; }
        
        [JsonProperty("annotations")]
        public List<AnalyticServerAnnotation> Annotations { get; set; }
        
        [JsonProperty("dataSources")]
        public List<AnalyticServerDatasource> DataSources { get; set; }
        
        [JsonProperty("relationships")]
        public List<AnalyticServerRelationship> Relationships { get; set; }
    }
    
    /// <summary>
    /// Both flags read as false when their keys are absent.
    /// </summary>
    public sealed class DataAccessOptions
    {
        [JsonProperty("legacyRedirects")]
        public bool LegacyRedirects { get; set; }

        [JsonProperty("returnErrorValuesAsNull")]
        public bool ReturnErrorValuesAsNull { get; set; }
    }
    
    public sealed class AnalyticServerTable
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("modifiedTime")]
        public System.DateTime ModifiedTime { get; set; }
        
        [JsonProperty("structureModifiedTime")]
        public System.DateTime StructureModifiedTime { get; set; }

        [JsonProperty("columns")]
        public List<AnalyticServerColumn> Columns { get; set; }

        [JsonProperty("partitions")]
        public List<AnalyticServerPartition> Partitions { get; set; }

        [JsonProperty("annotations")]
        public List<AnalyticServerAnnotation> Annotations { get; set; }

        /// <summary>
        /// Unlike the DataAccessOptions flags, this is nullable, so a missing isHidden or isPrivate
        /// can be told apart from an explicit false.
        /// </summary>
        [JsonProperty("isHidden")]
        public bool? IsHidden { get; set; }

        [JsonProperty("isPrivate")]
        public bool? IsPrivate { get; set; }

        [JsonProperty("hierarchies")]
        public List<AnalyticServerHierarchy> Hierarchies { get; set; }
    }
    
    public sealed class AnalyticServerPartition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Mode and State are raw strings, so any value the service sends deserializes without an
        /// enum mapping.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; }
        
        [JsonProperty("state")]
        public string State { get; set; }
        
        [JsonProperty("modifiedTime")]
        public System.DateTime ModifiedTime { get; set; }

        [JsonProperty("refreshedTime")]
        public System.DateTime RefreshedTime { get; set; }

        /// <summary>
        /// The property name differs from its JSON key "source", and only the attribute binds the
        /// two.
        /// </summary>
        [JsonProperty("source")]
        public AnalyticServerSource AnalyticServerSource { get; set; }
    }

    
    
    /// <summary>
    /// Each end is named by table and column strings, so resolving a relationship means matching
    /// FromTable and ToTable against AnalyticServerTable.Name.
    /// </summary>
    public sealed class AnalyticServerRelationship
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("fromTable")]
        public string FromTable { get; set; }

        [JsonProperty("fromColumn")]
        public string FromColumn { get; set; }

        [JsonProperty("toTable")]
        public string ToTable { get; set; }

        [JsonProperty("toColumn")]
        public string ToColumn { get; set; }

        /// <summary>
        /// This is kept as the service's raw string, like State.
        /// </summary>
        [JsonProperty("joinOnDateBehavior")]
        public string JoinOnDateBehavior { get; set; }
        
        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("modifiedTime")]
        public System.DateTime ModifiedTime { get; set; }

        [JsonProperty("refreshedTime")]
        public System.DateTime RefreshedTime { get; set; }
    }
}
