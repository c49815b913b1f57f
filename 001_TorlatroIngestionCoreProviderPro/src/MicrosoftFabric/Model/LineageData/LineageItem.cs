using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// An item of a workspace as the Fabric admin items API lists it.
/// </summary>
public sealed class LineageItem
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("name")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// The bearer token the item was listed with; the lineage calls made on the item send it.
    /// </summary>
    internal string? Token { get; set; }
}
