using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Discovery log lines keep only skeleton values: bounded lowercase ASCII tokens
    /// (booleans, status tokens, container types). Everything else is logged as a
    /// length and type only.
    /// </summary>
    private static readonly Regex ModerationStatusToken = new(@"^[A-Za-z0-9._-]{1,24}$", RegexOptions.Compiled);
    private static readonly string[] VerificationKeyMarkers = ["moderat", "verif", "official"];
    private static readonly Regex DiscoveryLoggableValue = new($@"^[a-z0-9._-]{{1,{DiscoveryMaxValueLength}}}$", RegexOptions.Compiled);

    /// <summary>Request [4]: verified search across cards, datasets, metrics and dashboards.
    /// Returns a carrier label when the verified search returned any item, otherwise null.</summary>
    private async Task<string> DiscoverVerifiedSearch()
    {
        const string label = "[4] GET search?verified=true&models=card,dataset,metric,dashboard (limit=5)";
        // The models parameter is repeated once per model rather than comma-joined; the label
        // shows the short form only for readability in the log.
        var probe = await DiscoveryGet("search?verified=true&models=card&models=dataset&models=metric&models=dashboard&limit=5&offset=0");

        if (probe.Body is not JObject root)
        {
            // A non-JSON or failed reply lands here with a null body, so the status label is the
            // only evidence; 402 is called out because it separates an unlicensed feature from a
            // missing endpoint.
            var reason = probe.Status.Contains("402", StringComparison.Ordinal)
                ? " | verified search is not licensed on this instance (402 = paid feature)"
                : "";
            await DiscoveryLog($"{label} -> {probe.Status}{reason}");
            return null;
        }

        var total  = root.Value<int?>("total");
        // A missing or non-array data key is treated as an empty page, so the counts below read
        // zero instead of throwing.
        var data   = root["data"] as JArray ?? [];
        var models = data.OfType<JObject>()
            .GroupBy(i => i[ModelCardType]?.ToString() ?? "(no model key)")
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key}={g.Count()}")
            .ToList();

        // Only the key summary is used here; whether keys carried data does not decide the
        // carrier, the hit count from total and data does.
        var (keyNames, _) = InspectVerificationKeys(data);

        await DiscoveryLog(
            $"{label} -> {probe.Status}" +
            $" | total={(total.HasValue ? total.Value.ToString() : "(absent)")}" +
            $" | " + $"page items={data.Count} models: {(models.Count > 0 ? string.Join(" ", models) : "(none)")}" +
            $" | " + $"keys: {keyNames}");

        // Either signal counts: a total above zero with an empty page, or items without a total
        // key, both show the verified filter matched something.
        if (total is > 0 || data.Count > 0)
        {
            return "[4] verified search";
        }

        return null;
    }

    /// <summary>Request [5]: plain card search — the same kind of request as [4], WITHOUT
    /// verified=true, so the row shape can be compared against [4].</summary>
    private async Task<string> DiscoverPlainCardSearch()
    {
        const string label = "[5] GET search?models=card (plain, limit=5)";
        var probe = await DiscoveryGet("search?models=card&limit=5");

        if (probe.Body is not JObject root)
        {
            await DiscoveryLog($"{label} -> {probe.Status}");
            return null;
        }

        var items                  = (root["data"] as JArray ?? []).OfType<JObject>().ToList();
        var (keyNames, found)      = InspectVerificationKeys(items);
        var verifiedClassification = ClassifyProperty(items, ModeratedStatusProperty);

        await DiscoveryLog(
            $"{label} -> {probe.Status}" +
            $" | items={items.Count} | {verifiedClassification.Summary}" +
            $" | item keys: {keyNames}");

        // Unlike [4], a carrier is reported only when a verification-like key carried data, since
        // a plain search returns rows whether or not anything is verified.
        return found ? "[5] plain card search rows" : null;
    }

    /// <summary>Request [6]: per-dashboard detail for a small sample of dashboards. Sampled ids
    /// come from the /api/search?models=dashboard listing, with the deprecated GET /api/dashboard
    /// list as fallback. Reports whether the details carry moderated_status or
    /// moderation_reviews; review texts are never logged, only their counts and statuses.</summary>
    private async Task<string> DiscoverDashboardDetail()
    {
        var search = await DiscoveryGet("search?models=dashboard&limit=5");
        // Ids are filtered to the dashboard model and deduplicated, so at most five distinct
        // dashboards are fetched.
        var ids    = SearchIds(search.Body, "dashboard", DiscoverySampleSize);
        var source = $"search?models=dashboard ({search.Status})";

        // The deprecated list is tried only when search produced no usable id, and the source
        // label is replaced so the log names the listing that supplied the ids.
        if (ids.Count == 0)
        {
            var list = await DiscoveryGet("dashboard");
            ids = (list.Body as JArray ?? [])
                .OfType<JObject>()
                .Select(d => d["id"]?.ToString())
                .Where(IsId)
                .Take(DiscoverySampleSize)
                .ToList();
            source = $"deprecated GET /api/dashboard list ({list.Status})";
        }

        if (ids.Count == 0)
        {
            await DiscoveryLog($"[6] GET dashboard/{{id}} (detail) -> skipped, no dashboard id available via {source}");
            return null;
        }

        var (statuses, details) = await SampleDetails("dashboard", ids);
        var classification      = ClassifyProperty(details, ModeratedStatusProperty);
        var reviews             = DescribeModerationReviews(details);

        await DiscoveryLog(
            $"[6] GET dashboard/{{id}} (detail, sample={ids.Count}, ids via {source}) -> {statuses}" +
            $" | {classification.Summary} | {reviews.Summary}" +
            $" | keys: {InspectVerificationKeys(details).KeyNames}");

        // moderated_status takes precedence; moderation_reviews is reported only when no sampled
        // detail had a non-null moderated_status.
        if (classification.Present > 0)
        {
            return "[6] dashboard detail moderated_status";
        }

        return reviews.Reviews > 0 ? "[6] dashboard detail moderation_reviews" : null;
    }

    /// <summary>Requests [8] and [9]: two candidate moderation-review endpoints. Each probe logs
    /// its status and, when a JSON body came back, its shape and verification keys.
    /// A null entry marks a candidate that is not available on this instance.</summary>
    private async Task<List<string>> DiscoverModerationReviewApi()
    {
        var carriers = new List<string>();

        var candidates = new[]
        {
            ("[8]", "moderation-review"),
            ("[9]", "moderation-review/items"),
        };

        foreach (var (number, endpoint) in candidates)
        {
            var probe = await DiscoveryGet(endpoint);

            if (probe.Body is null)
            {
                await DiscoveryLog($"{number} GET {endpoint} -> {probe.Status} | not available on this instance", true);
                // A null is added instead of skipping, so the list keeps one entry per candidate
                // in order: index 0 is always [8] and index 1 is [9].
                carriers.Add(null);
                continue;
            }

            await DiscoveryLog(
                $"{number} GET {endpoint} -> {probe.Status} | shape: {DescribeShape(probe.Body)} | " +
                $"keys: {InspectVerificationKeys([probe.Body]).KeyNames}");

            carriers.Add($"{number} {endpoint}");
        }

        return carriers;
    }

    /// <summary>Request [7]: the card items of one sampled collection, checked for
    /// verification keys.</summary>
    private async Task<string> DiscoverCollectionItems()
    {
        const string label = "[7] GET collection/{id}/items?models=card (limit=5)";

        string collectionId = null;

        // Cards already collected earlier are preferred so no extra request is spent; the
        // collection listing is fetched only when none of them names a usable collection id.
        foreach (var card in _discoveredRawCards ?? [])
        {
            var candidate = GetOptionalString(card, "collection_id");

            if (IsId(candidate))
            {
                collectionId = candidate;
                break;
            }
        }

        if (collectionId is null)
        {
            // The first collection that passes IsId is sampled; a non-array body yields no
            // candidate and leads to the skip line below.
            foreach (var c in (await DiscoveryGet("collection")).Body as JArray ?? new JArray())
            {
                var candidate = (c as JObject)?["id"]?.ToString();

                if (IsId(candidate))
                {
                    collectionId = candidate;
                    break;
                }
            }
        }

        if (collectionId is null)
        {
            await DiscoveryLog("[7] GET collection/{id}/items?models=card -> skipped, no collection id available to sample");
            return null;
        }

        var probe = await DiscoveryGet($"collection/{collectionId}/items?models=card&limit=5");

        if (probe.Body is not JObject root)
        {
            await DiscoveryLog($"{label} -> {probe.Status}");
            return null;
        }

        var items             = (root["data"] as JArray ?? []).OfType<JObject>().ToList();
        var (keyNames, found) = InspectVerificationKeys(items);

        await DiscoveryLog(
            $"{label} -> {probe.Status}" +
            $" | items={items.Count} | {ClassifyProperty(items, ModeratedStatusProperty).Summary}" +
            $" | item keys: {keyNames}");

        return found ? "[7] collection items rows" : null;
    }

    /// <summary>Writes one discovery line to the logger and, unless disabled, to the ingestion log.</summary>
    private async Task DiscoveryLog(string line, bool toIngestionLog = true)
    {
        _logger.LogInformation("Metabase verification discovery: " + line);

        if (toIngestionLog)
        {
            await IngestionLogInfo("Metabase verification discovery: " + line);
        }
    }

    /// <summary>One discovery GET. Never throws: every failure is turned into a status label
    /// with a null body.</summary>
    private async Task<MetabaseProcessor.DiscoveryResponse> DiscoveryGet(string endpoint)
    {
        try
        {
            // The response is disposed as soon as its body is read; only the status code and
            // parsed token leave this method.
            using var response = await _client.GetAsync(endpoint);
            var status = $"HTTP {(int)response.StatusCode}";

            // Discovery records the status code, not the error body: error bodies can echo
            // instance content into logs.
            if (!response.IsSuccessStatusCode)
            {
                return new DiscoveryResponse(status, null);
            }

            var body = await response.Content.ReadAsStringAsync();

            try
            {
                return new DiscoveryResponse(status, JToken.Parse(body));
            }
            catch (JsonReaderException)
            {
                // A 2xx reply whose body does not parse keeps its status but gets a null body, so
                // callers treat it like a failure and log only the label.
                return new DiscoveryResponse(status + " (body is not JSON)", null);
            }
        }
        catch (Exception e)
        {
            return new DiscoveryResponse($"no response ({e.GetType().Name}: {e.Message})", null);
        }
    }

    /// <summary>
    /// Statuses are tallied per distinct label in ordinal order, e.g. three 200s and two 404s read
    /// "HTTP 200 x3, HTTP 404 x2"; only JSON objects are kept as details.
    /// </summary>
    private async Task<(string Result, List<JObject> Details)> SampleDetails(string path, List<string> ids)
    {
        var details  = new List<JObject>();
        var statuses = new SortedDictionary<string, int>(StringComparer.Ordinal);

        foreach (var id in ids)
        {
            var probe = await DiscoveryGet($"{path}/{id}");
            statuses[probe.Status] = statuses.GetValueOrDefault(probe.Status) + 1;

            if (probe.Body is JObject detail)
            {
                details.Add(detail);
            }
        }

        return (string.Join(", ", statuses.Select(s => $"{s.Key} x{s.Value}")), details);
    }

    // --- interpretation helpers -------------------------------------------

    /// <summary>Tri-state read of an info.features.* value: true/false/absent.</summary>
    private static string FeatureState(JObject features, string name)
    {
        // Tries the name as given, then with hyphens as underscores, then the reverse, so "a-b"
        // and "a_b" find the same feature key.
        var value = features[name] ?? features[name.Replace('-', '_')] ?? features[name.Replace('_', '-')];

        if (value is null)
        {
            return "absent";
        }

        // An explicit JSON null reads "null", kept apart from a missing key, which reads "absent".
        return value.Type is JTokenType.Null ? "null" : value.ToString().ToLowerInvariant();
    }

    private static List<string> SearchIds(JToken body, string model, int max)
    {
        var ids  = new List<string>();
        var data = body?["data"] as JArray;

        if (data is null)
        {
            return ids;
        }

        foreach (var item in data.OfType<JObject>())
        {
            if (item[ModelCardType]?.ToString() != model)
            {
                continue;
            }

            var id = item["id"]?.ToString();

            if (IsId(id) && !ids.Contains(id))
            {
                ids.Add(id);
            }

            // Checked after each add so the loop stops as soon as max ids are collected, without
            // scanning the rest of the page.
            if (ids.Count >= max)
            {
                break;
            }
        }

        return ids;
    }

    /// <summary>Tallies how one object property reads across a set of API payloads; returns a
    /// pre-formatted "Summary" line (present/null/absent counts + distinct values) for the log.
    /// Non-primitive values are logged only as container SHAPES (<array:n>/<object:m keys>),
    /// never their elements.</summary>
    private static (int Present, int Nulls, int Absent, string Summary) ClassifyProperty(
            IReadOnlyCollection<JObject> objects, string property)
    {
        int present = 0;
        int nulls   = 0;
        int absent  = 0;
        var values  = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var o in objects)
        {
            // Absent and explicit null are counted apart because a key sent as null shows the
            // field exists in the schema even when unset.
            if (!o.ContainsKey(property))
            {
                absent++;
                continue;
            }

            if (o[property].Type is JTokenType.Null)
            {
                nulls++;
                continue;
            }

            present++;
            values.Add(SummarizeValue(o[property]));
        }

        var summary = $"{property}: present={present} null={nulls} absent={absent} " +
                      $"values=[{string.Join(", ", values.Take(DiscoveryMaxKeyValues))}]";

        return (present, nulls, absent, summary);
    }

    /// <summary>Tallies how the moderation_reviews array reads across a set of dashboard
    /// detail payloads: present/absent dashboards, total and per-dashboard review
    /// counts, and the distinct review statuses that actually arrived.</summary>
    private static (int Reviews, string Summary) DescribeModerationReviews(
            IReadOnlyCollection<JObject> objects)
    {
        int present = 0;
        int absent  = 0;
        int reviews = 0;
        var lengths = new SortedSet<int>();
        var statuses = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var o in objects)
        {
            // A key that is missing, null or not an array all count as absent.
            if (o[ModerationReviewsProperty] is not JArray array)
            {
                absent++;
                continue;
            }

            present++;
            reviews += array.Count;
            lengths.Add(array.Count);

            foreach (var entry in array.OfType<JObject>())
            {
                // Review entries are reduced to their status token; a status that is not a short
                // lowercase token is logged only as its length.
                statuses.Add(entry["status"] is { } status ? SummarizeValue(status) : "(no status key)");
            }
        }

        var summary = $"{ModerationReviewsProperty}: present={present} absent={absent} reviews={reviews} " +
                      $"lengths=[{string.Join(", ", lengths)}] " +
                      $"statuses=[{string.Join(", ", statuses.Take(DiscoveryMaxKeyValues))}]";

        return (reviews, summary);
    }

    /// <summary>Walks the responses for verification/moderation-like keys and returns a
    /// SKELETON summary per exact key name (how often it appeared and the summarized values
    /// it carried), plus whether any of those keys carried data. The walk is bounded in
    /// depth and node count.</summary>
    private static (string KeyNames, bool Found) InspectVerificationKeys(IEnumerable<JToken> roots)
    {
        var hits     = new SortedDictionary<string, (int Count, SortedSet<string> ValueTypes)>(StringComparer.Ordinal);
        var anySignal = false;
        var visited   = 0;

        foreach (var root in roots)
        {
            Walk(root, 0);
        }

        void Walk(JToken node, int depth)
        {
            // Depth over 8 or more than DiscoveryMaxWalkNodes visited nodes ends the walk; the
            // node budget is shared across all roots, so later roots may be skipped entirely.
            if (depth > DiscoveryMaxWalkDepth || ++visited > DiscoveryMaxWalkNodes)
            {
                return; // bounded discovery walk
            }

            if (node is JObject obj)
            {
                foreach (var property in obj.Properties())
                {
                    // A matching key is recorded and its value still walked, so nested
                    // verification keys under it are counted too.
                    if (IsVerificationKey(property.Name))
                    {
                        RecordVerificationKey(property.Name, property.Value);
                    }

                    Walk(property.Value, depth + 1);
                }
            }
            else if (node is JArray arr)
            {
                foreach (var child in arr)
                {
                    Walk(child, depth + 1);
                }
            }
        }

        void RecordVerificationKey(string name, JToken value)
        {
            if (!hits.TryGetValue(name, out var slot))
            {
                slot = (0, new SortedSet<string>(StringComparer.Ordinal));
            }

            slot.ValueTypes.Add(SummarizeValue(value));
            // The tuple is a value copy, so the incremented count must be written back; the set is
            // shared by reference and already holds the new value.
            hits[name] = (slot.Count + 1, slot.ValueTypes);
            // Any single key with data sets the flag; a key that only ever held null, false or
            // empty containers leaves it false.
            anySignal |= CarriesData(value);
        }

        if (hits.Count == 0)
        {
            return ("none", false);
        }

        var summary = string.Join("; ", hits.Select(
            kv => $"{kv.Key} x{kv.Value.Count} values=[{string.Join(", ", kv.Value.ValueTypes.Take(DiscoveryMaxKeyValues))}]"));

        return (summary, anySignal);
    }

    /// <summary>A key "carries data" when its value is meaningful evidence — an empty container or a
    /// null / absent marker does not count as found.</summary>
    private static bool CarriesData(JToken value)
    {
        return value.Type switch
        {
            JTokenType.None or JTokenType.Null or JTokenType.Undefined => false,
            JTokenType.Boolean                      => value.Value<bool>(),
            JTokenType.Array                        => ((JArray) value).Count > 0,
            JTokenType.Object                       => ((JObject) value).Count > 0,
            JTokenType.String                       => !string.IsNullOrEmpty(value.Value<string>()),
            _                                       => true
        };
    }

    /// <summary>Matches key names case-insensitively against the verification markers.</summary>
    private static bool IsVerificationKey(string name) =>
        VerificationKeyMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>Describes a response body by its shape only: array length and the first item's
    /// key names, an object's key names, or the token type.</summary>
    private static string DescribeShape(JToken body)
    {
        if (body is JArray array)
        {
            // Only the first object item's keys are listed; an array of primitives or an empty
            // array shows its length alone.
            var firstItemKeys = array.OfType<JObject>().FirstOrDefault()?.Properties().Select(p => p.Name).ToList();

            return $"array ({array.Count} items)" +
                   (firstItemKeys != null ? ", first item keys=[" + string.Join(", ", firstItemKeys) + "]" : "");
        }

        if (body is JObject obj)
        {
            return "object, keys=[" + string.Join(", ", obj.Properties().Select(p => p.Name)) + "]";
        }

        return body.Type.ToString().ToLowerInvariant();
    }

    /// <summary>Renders one value for the discovery log: primitives as-is, containers as shapes,
    /// and strings only when they are short lowercase tokens.</summary>
    private static string SummarizeValue(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Null:
                return "null";
            case JTokenType.Integer:
            case JTokenType.Float:
            case JTokenType.Boolean:
                return token.ToString();
            case JTokenType.Array:
                return $"<array:{((JArray) token).Count}>";
            case JTokenType.Object:
                return $"<object:{((JObject) token).Count} keys>";
            case JTokenType.String:
                // A null string value is read as empty, which fails the pattern and logs as zero
                // chars.
                var text = token.Value<string>() ?? "";
                // Only strings matching DiscoveryLoggableValue, 1 to 24 lowercase ASCII letters,
                // digits, dots, underscores or hyphens, are logged verbatim; mixed case or longer
                // text shows only its length.
                return DiscoveryLoggableValue.IsMatch(text) ? text : $"<string:{text.Length} chars, not logged>";
            default:
                // Other token types such as dates, GUIDs or URIs are logged only by type name,
                // never by value.
                return $"<{token.Type.ToString().ToLowerInvariant()}>";
        }
    }
}
