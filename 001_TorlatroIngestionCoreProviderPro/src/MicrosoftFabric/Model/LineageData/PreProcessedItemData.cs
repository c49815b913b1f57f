namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// The tables of the lineage item a lineage node flows into.
/// </summary>
public sealed class PreProcessedItemData
{
    public string? NodeId { get; set; }
    public string? ItemId { get; set; }
    public string? Name { get; set; }
    public List<LineageDataset> Tables { get; set; } = [];
}
