using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// A table of a lineage item, as the Fabric tables API lists it.
/// </summary>
public sealed class LineageDataset
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("type")]
    public DatasetType? Type { get; set; }

    [JsonProperty("location")]
    public string? Location { get; set; }
}
