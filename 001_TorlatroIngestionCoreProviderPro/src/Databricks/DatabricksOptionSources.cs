/*
 * Builds sorted provider options for Unity Catalog catalogs, and for the schemas of one catalog,
 * by calling the REST listing endpoints through a caller-supplied HttpClient. Both listings go
 * through ReadAllPages, which follows next_page_token until a response has none. ToOption then
 * maps each JSON item to a ProviderOption. Catalog options are marked as having children and
 * schema options are not, so a caller can drill from a catalog into its schemas by passing the
 * catalog value back to ListSchemas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Torlatro.Ingestion.Core.Provider.Providers.Common;

using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// Lists Unity Catalog catalogs and schemas as provider options, following paginated
/// responses with an already authenticated workspace client.
/// </summary>
internal static class DatabricksOptionSources
{
    public const string Catalogs = "databricks.catalogs";
    public const string Schemas = "databricks.schemas";
    public const string CatalogParameter = "catalog";
    public const string BrowseOnlyAttribute = "browseOnly";
    /// <summary>
    /// Sent as max_results on each page request; further entries still arrive through page tokens.
    /// </summary>
    private const int PageSize = 1000;
    /// <summary>
    /// Caps how much of an error body goes into the exception message.
    /// </summary>
    private const int MaxErrorBodyLength = 400;
    public static readonly IReadOnlyCollection<string> All = [Catalogs, Schemas];

    public static async Task<IReadOnlyList<ProviderOption>> ListCatalogs(
        HttpClient client, string baseUrl, CancellationToken ct)
    {
        string firstPage = $"{baseUrl}/api/2.1/unity-catalog/catalogs?max_results={PageSize}&include_browse=true";
        IReadOnlyList<JObject> catalogs = await ReadAllPages(client, firstPage, "catalogs", ct).ConfigureAwait(false);
        // Value and label are both the catalog name. Sorting ignores case, so "Sales" and
        // "analytics" sort as analytics, then Sales.
        return catalogs.Select(catalog => ToOption(catalog, Name(catalog), Name(catalog), hasChildren: true))
            .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static async Task<IReadOnlyList<ProviderOption>> ListSchemas(
        HttpClient client, string baseUrl, string catalog, CancellationToken ct)
    {
        // The catalog name is escaped for the query string but joined unescaped into the option
        // value, so catalog "main" and schema "raw" give value "main.raw" with label "raw".
        string firstPage = $"{baseUrl}/api/2.1/unity-catalog/schemas?catalog_name={Uri.EscapeDataString(catalog)}"
                           + $"&max_results={PageSize}&include_browse=true";
        IReadOnlyList<JObject> schemas = await ReadAllPages(client, firstPage, "schemas", ct).ConfigureAwait(false);
        return schemas.Select(schema => ToOption(schema, $"{catalog}.{Name(schema)}", Name(schema), hasChildren: false))
            .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static async Task<List<JObject>> ReadAllPages(
        HttpClient client, string firstPageUrl, string arrayProperty, CancellationToken ct)
    {
        List<JObject> items = [];
        // Remembers each token seen, so a server that repeats a token ends the loop with an error
        // instead of being asked for pages forever.
        HashSet<string> seenTokens = new(StringComparer.Ordinal);
        string pageToken = null;
        do
        {
            string requestUrl = pageToken is null
                ? firstPageUrl
                : $"{firstPageUrl}&page_token={Uri.EscapeDataString(pageToken)}";
            using HttpResponseMessage response = await client.GetAsync(requestUrl, ct).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 1000-character error body is cut to its first 400 characters plus "...". An
                // empty or blank body adds nothing after the status.
                string safeBody = body.Length > MaxErrorBodyLength ? body[..MaxErrorBodyLength] + "..." : body;
                throw new HttpRequestException(
                    $"Databricks {arrayProperty} listing failed: {(int)response.StatusCode} {response.ReasonPhrase}"
                    + (string.IsNullOrWhiteSpace(safeBody) ? string.Empty : $" - {safeBody}"));
            }
            JObject page = JObject.Parse(body);
            // A page without the array property, or with entries that are not objects, contributes
            // nothing rather than failing.
            items.AddRange((page[arrayProperty] as JArray ?? []).OfType<JObject>());
            pageToken = page.Value<string>("next_page_token");
            if (!string.IsNullOrEmpty(pageToken) && !seenTokens.Add(pageToken))
            {
                throw new InvalidOperationException($"Databricks returned the same page token twice while listing {arrayProperty}");
            }
        } while (!string.IsNullOrEmpty(pageToken));
        return items;
    }

    private static string Name(JObject item) => item.Value<string>("name") ?? string.Empty;

    /// <summary>
    /// Attributes stays null unless browse_only is true, in which case it holds browseOnly =
    /// "true".
    /// </summary>
    private static ProviderOption ToOption(JObject item, string value, string label, bool hasChildren) => new()
    {
        Value = value,
        Label = label,
        Description = item.Value<string>("comment"),
        HasChildren = hasChildren,
        Attributes = item.Value<bool?>("browse_only") == true
            ? new Dictionary<string, string> { [BrowseOnlyAttribute] = "true" }
            : null
    };
}
