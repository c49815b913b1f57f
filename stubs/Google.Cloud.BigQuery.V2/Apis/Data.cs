// Stand-in for the Google.Apis.Bigquery.v2 data types the BigQuery provider reads: the JSON resources of the
// BigQuery REST API (v2), with only the fields the provider uses.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class DatasetReference
{
    [JsonProperty("datasetId")]
    public virtual string DatasetId { get; set; }
}

public class Dataset
{
    [JsonProperty("location")]
    public virtual string Location { get; set; }
}

/// <summary>
/// Only datasets and nextPageToken are mapped here, while the library's DatasetList also has etag
/// and kind, and each entry its id, kind, friendlyName and labels.
/// </summary>
public class DatasetList
{
    [JsonProperty("datasets")]
    public virtual IList<DatasetsData> Datasets { get; set; }

    [JsonProperty("nextPageToken")]
    public virtual string NextPageToken { get; set; }

    public class DatasetsData
    {
        [JsonProperty("datasetReference")]
        public virtual DatasetReference DatasetReference { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }
    }
}

public class ModelReference
{
    [JsonProperty("datasetId")]
    public virtual string DatasetId { get; set; }

    [JsonProperty("modelId")]
    public virtual string ModelId { get; set; }

    [JsonProperty("projectId")]
    public virtual string ProjectId { get; set; }
}

public class Model
{
    [JsonProperty("modelReference")]
    public virtual ModelReference ModelReference { get; set; }

    [JsonProperty("modelType")]
    public virtual string ModelType { get; set; }

    /// <summary>Milliseconds since the epoch (the API sends them as a string).</summary>
    [JsonProperty("creationTime")]
    public virtual long? CreationTime { get; set; }

    [JsonProperty("lastModifiedTime")]
    public virtual long? LastModifiedTime { get; set; }
}

public class TableFieldSchema
{
    [JsonProperty("name")]
    public virtual string Name { get; set; }

    [JsonProperty("type")]
    public virtual string Type { get; set; }

    [JsonProperty("mode")]
    public virtual string Mode { get; set; }

    [JsonProperty("fields")]
    public virtual IList<TableFieldSchema> Fields { get; set; }
}

public class TableSchema
{
    [JsonProperty("fields")]
    public virtual IList<TableFieldSchema> Fields { get; set; }
}
