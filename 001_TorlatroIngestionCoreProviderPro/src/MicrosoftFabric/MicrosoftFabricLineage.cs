using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Collects the lineage nodes the dataflows read, each with the item it flows into.
/// </summary>
public sealed class MicrosoftFabricLineage
{
    private readonly Dictionary<string, PreProcessedItem> _nodes = new();

    public void Add(string nodeId, PreProcessedItem item) => _nodes[nodeId] = item;

    /// <summary>
    /// Hands out the nodes collected since the last call, so each is read in the workspace it
    /// was found in.
    /// </summary>
    public List<(string NodeId, PreProcessedItem Item)> Get()
    {
        var nodes = _nodes.Select(x => (x.Key, x.Value)).ToList();
        _nodes.Clear();
        return nodes;
    }
}
