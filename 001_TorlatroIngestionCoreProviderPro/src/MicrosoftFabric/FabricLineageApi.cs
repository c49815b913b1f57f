using System.Net.Http.Headers;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// The Fabric REST calls of the lineage, sent on the provider's client with the caller's token.
/// </summary>
public sealed class FabricLineageApi(HttpClient client)
{
    /// <summary>
    /// Every item of the workspace <paramref name="uri"/> names (admin/workspaces/{id}/items); the
    /// admin API lists them at admin/items?workspaceId={id}.
    /// </summary>
    public async Task<List<LineageItem>> GetLineageItemsInWorkspace(Uri uri, string? token, ILogger logger)
    {
        var entities = await GetAll(client, new Uri(uri, "../../items?workspaceId=" + uri.Segments[^2].TrimEnd('/')), token, "itemEntities");
        logger.LogDebug("Received {Count} lineage items", entities.Count);
        var items = entities.Select(x => x.ToObject<LineageItem>()!).ToList();
        items.ForEach(x => x.Token = token);
        return items;
    }

    /// <summary>
    /// The entries under <paramref name="property"/> of every page, following continuationUri.
    /// </summary>
    internal static async Task<List<JToken>> GetAll(HttpClient client, Uri? uri, string? token, string property)
    {
        var all = new List<JToken>();
        while (uri != null)
        {
            var page = await Send(client, HttpMethod.Get, uri, token);
            all.AddRange(page[property] ?? new JArray());
            uri = page.Value<string>("continuationUri") is { } next ? new Uri(next) : null;
        }

        return all;
    }

    internal static async Task<JObject> Send(HttpClient client, HttpMethod method, Uri uri, string? token)
    {
        using var response = await MicrosoftFabricApiHelper.SendRequestAsync(client, () => new HttpRequestMessage(method, uri)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        }, new MicrosoftFabricRetryPolicy());
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }
}
