using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Reads the lineage of a Fabric item into the records the provider writes.
/// </summary>
public static class MicrosoftFabricToProtoDataLineage
{
    private const string FabricApi = "https://api.fabric.microsoft.com/v1";

    /// <summary>
    /// The dataflows of the workspace whose mashup (mashup.pq of the definition) writes to the item, keyed
    /// "{dataflow id}-Dataflow". The connections each reads (queryMetadata.json) go into
    /// <paramref name="lineage"/> as nodes flowing into the item.
    /// </summary>
    public static async Task<List<(string Key, LineageDataflow Dataflow)>> GetDataflowsFromLineageItem(LineageItem item, Guid workspaceId,
        HttpClient client, ILogger logger, MicrosoftFabricLineage lineage)
    {
        var result = new List<(string, LineageDataflow)>();
        var dataflowsUri = $"{FabricApi}/workspaces/{workspaceId}/dataflows";
        foreach (var dataflow in await FabricLineageApi.GetAll(client, new Uri(dataflowsUri), item.Token, "value"))
        {
            var id = dataflow.Value<string>("id");
            var definition = await FabricLineageApi.Send(client, HttpMethod.Post, new Uri($"{dataflowsUri}/{id}/getDefinition"), item.Token);
            MicrosoftFabricApiHelper.DecodeInlineBase64Payloads(definition);
            var parts = definition["definition"]?["parts"]?.ToDictionary(x => x.Value<string>("path") ?? "", x => x.Value<string>("payload") ?? "") ?? [];
            if (!parts.GetValueOrDefault("mashup.pq", "").Contains(item.Id!, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var sources = JObject.Parse(parts.GetValueOrDefault("queryMetadata.json", "{}"))["connections"]?
                .Select(x => $"{x.Value<string>("kind")}:{x.Value<string>("path")}").ToList() ?? [];
            sources.ForEach(node => lineage.Add(node, new PreProcessedItem(item)));
            logger.LogDebug("Dataflow {DataflowId} writes to {ItemId} and reads {SourceCount} sources", id, item.Id, sources.Count);
            result.Add(($"{id}-Dataflow", new LineageDataflow { Id = id, Name = dataflow.Value<string>("displayName"), TargetId = item.Id, Sources = sources }));
        }

        return result;
    }

    /// <summary>
    /// The tables of a lakehouse item, or null for an item of another type or a lakehouse without
    /// tables.
    /// </summary>
    public static async Task<PreProcessedItemData?> GetDataFromTwoPointBlob(PreProcessedItem preProcessedItem, string workspaceId,
        HttpClient client, ILogger logger)
    {
        var item = preProcessedItem.Item;
        if (item.Type != MicrosoftFabricLineageItemType.LineageTable)
        {
            return null;
        }

        var tables = await FabricLineageApi.GetAll(client, new Uri($"{FabricApi}/workspaces/{workspaceId}/lakehouses/{item.Id}/tables"), item.Token, "data");
        logger.LogDebug("Lakehouse {ItemId} has {TableCount} tables", item.Id, tables.Count);
        return tables.Count == 0
            ? null
            : new PreProcessedItemData { ItemId = item.Id, Name = item.DisplayName, Tables = tables.Select(x => x.ToObject<LineageDataset>()!).ToList() };
    }
}
