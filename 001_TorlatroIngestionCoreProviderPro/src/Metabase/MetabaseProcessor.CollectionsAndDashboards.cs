/*
 * Reads Metabase collections and dashboards from the API and turns their raw JSON objects into
 * MetabaseCollection and MetabaseDashboard entities. FetchCollections fills the shared
 * PersonalCollectionIds and FilteredCollections sets. FetchDashboards keeps only dashboards whose
 * collection_id is in FilteredCollections, so it depends on FetchCollections having run first on
 * the same processor. For each dashboard it keeps, FetchDashboards also records it in
 * ProcessedDashboards and VerifiedDashboardIds and maps card ids to their dashboards in
 * CardToDashboards. Both methods finish by passing filter input and match counts to a guard
 * method.
 */
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    public async Task<List<MetabaseCollection>> FetchCollections(Regex? regex)
    {
        var collections = new List<MetabaseCollection>();
        // These counters are only advanced when a regex is given; a collection counts as input
        // once its id is valid, before the archived and personal filters run.
        var regexInputCount = 0;
        var regexMatchCount = 0;
        var endpoint = $"collection";
        var res = await SendGetRequest<List<JObject>>(_client, endpoint);

        // A null response returns an empty list without touching the shared sets, calling the
        // guard or post-processing.
        if (res == null) return collections;

        // First pass: collect the ids of all personal collections.
        foreach (var c in res)
        {
            var id = c["id"]?.ToString();
            if (string.IsNullOrEmpty(id)) continue;
            // A missing or null is_personal is not treated as personal. This pass covers every
            // collection, so personal ids are recorded even for collections that are later dropped
            // by the regex or the settings.
            if (c["is_personal"]?.Value<bool?>() == true)
                PersonalCollectionIds.Add(id);
        }

        foreach (var c in res)
        {
            var id = c["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
            {
                // Only this second pass logs empty ids; the first pass skips them silently.
                _logger.LogWarning($"Invalid collection id: '{id}'");
                continue;
            }

            var name = GetName(c["name"]?.ToString());
            if (regex is not null)
            {
                regexInputCount++;
                // The regex is tested against the name after GetName has processed it, not the raw
                // JSON value.
                if (!regex.IsMatch(name))
                    continue;
                regexMatchCount++;
            }

            var isPersonal = c["is_personal"]?.Value<bool?>() ?? false;
            var isArchived = c["archived"]?.Value<bool?>() ?? false;

            // Collections dropped here never reach FilteredCollections, so their dashboards are
            // also skipped later in FetchDashboards.
            if ((_settings.IgnoreArchivedObjects && isArchived) ||
                (_settings.IgnorePersonalCollections && isPersonal)) continue;
            // The raw id is stored, not the CollectionKey form, because FetchDashboards compares
            // it with the raw collection_id.
            FilteredCollections.Add(id);

            // Metabase exposes the tree two ways: parent_id (direct parent) and location (path string,
            // e.g. "/5/12/15/").
            string? parentKey = null;
            var parentToken = c["parent_id"]?.ToString();
            if (!string.IsNullOrEmpty(parentToken))
            {
                // parent_id takes precedence; location is read only when parent_id is missing or
                // empty.
                parentKey = CollectionKey(parentToken);
            }
            else
            {
                // Fall back to location's last segment when parent_id is null.
                var location = c["location"]?.ToString();
                if (location is not null)
                {
                    // For "/5/12/15/" the split gives ["5","12","15"], so the parent key is
                    // CollectionKey("15"). A root location of "/" gives no segments, and parentKey
                    // stays null.
                    var segments = location.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length > 0)
                    {
                        var lastSegment = segments.Last();
                        parentKey = CollectionKey(lastSegment);
                    }
                }
            }

            // Dashboards set their ParentKey with the same CollectionKey function, so both sides
            // use one key format to link to each other.
            var collectionUniqueId = CollectionKey(id);
            var collection = new MetabaseCollection()
            {
                UniqueId = collectionUniqueId,
                ParentKey = parentKey,
                Name = name,
                Description = c["description"]?.ToString(),
                IsPersonal = isPersonal,
                IsSample = c["is_sample"]?.Value<bool>() ?? false,
                Archived = isArchived,
                PersonalOwnerId = c["personal_owner_id"]?.Value<int?>(),
                Location = c["location"]?.ToString(),
                Slug = c["slug"]?.ToString(),
                EntityId = c["entity_id"]?.ToString(),
                CreatedAt = c["created_at"]?.Value<DateTime?>(),
                Namespace = c["namespace"]?.ToString(),
                CanWrite = c["can_write"]?.Value<bool>() ?? false,
                CanDelete = c["can_delete"]?.Value<bool>() ?? false,
                AuthorityLevel = c["authority_level"]?.ToString(),
                Url = GetMetabaseObjectUrl("collection", id),
            };
            collections.Add(collection);
        }

        // This call runs even when regex is null, in which case both counts are zero.
        EnforceCollectionsRegexGuard(regex, regexInputCount,
            regexMatchCount);

        // The second argument holds the unique ids of the collections that survived all filters.
        PostProcessCollections(collections, collections.Select(c => c.UniqueId).ToHashSet());

        return collections;
    }

    public async Task<List<MetabaseDashboard>> FetchDashboards()
    {
        var rows = await FetchDashboardList();

        var dashboards = new List<MetabaseDashboard>();
        // These counts are only advanced when OnlyVerifiedDashboards is set and are then passed to
        // EnforceVerifiedFilterGuard.
        var verifiedFilterInputCount = 0;
        var verifiedFilterMatchCount = 0;
        foreach (var d in rows)
        {
            var id = d["id"]?.ToString();
            if (string.IsNullOrEmpty(id)) continue;

            var collectionId = d["collection_id"]?.ToString();
            // A dashboard with no collection_id is dropped as well as one whose collection was
            // filtered out.
            if (string.IsNullOrEmpty(collectionId) || !FilteredCollections.Contains(collectionId)) continue;

            // A missing archived flag counts as not archived.
            if (_settings.IgnoreArchivedObjects && (d["archived"]?.Value<bool>() ?? false)) continue;

            // Membership in the verified search set is the authoritative signal.
            var isVerified = SearchVerifiedDashboardIds.Contains(id);
            // SearchVerifiedDashboardIds is filled elsewhere; a dashboard that is not in it gets a
            // null ModeratedStatus.
            var moderatedStatus = isVerified ? VerifiedStatus : null;
            if (_settings.OnlyVerifiedDashboards)
            {
                verifiedFilterInputCount++;
                if (!isVerified) continue;
                verifiedFilterMatchCount++;
            }

            // An id of 42 yields "<Dashboard.ShortName>|42", and this is the value
            // CardToDashboards stores.
            var uniqueId = $"{MetabaseEntityKey.Dashboard.ShortName}|{id}";

            var creator = d["creator"] as JObject;
            var lastEdit = d["last-edit-info"] as JObject;
            var parameters = d["parameters"] as JArray;

            var dashboard = new MetabaseDashboard()
            {
                UniqueId = uniqueId,
                ParentKey = CollectionKey(collectionId),
                Name = GetName(d["name"]?.ToString()),
                Description = d["description"]?.ToString(),
                Archived = d["archived"]?.Value<bool>() ?? false,
                ViewCount = d["view_count"]?.Value<int>() ?? 0,
                CollectionPosition = d["collection_position"]?.Value<int?>(),
                EnableEmbedding = d["enable_embedding"]?.Value<bool>() ?? false,
                ShowInGettingStarted = d["show_in_getting_started"]?.Value<bool>() ?? false,
                Width = d["width"]?.ToString(),
                Caveats = d["caveats"]?.ToString(),
                PointsOfInterest = d["points_of_interest"]?.ToString(),
                AutoApplyFilters = d["auto_apply_filters"] is JToken t ? t.Value<bool>() : null,
                CacheTtl = d["cache_ttl"]?.Value<int?>(),
                UUID = d["public_uuid"]?.ToString(),
                EntityId = d["entity_id"]?.ToString(),
                CreatorId = d["creator_id"]?.Value<int?>(),
                CreatorEmail = creator?["email"]?.ToString(),
                CreatorName = creator?["common_name"]?.ToString(),
                CreatedAt = d["created_at"]?.Value<DateTime?>(),
                UpdatedAt = d["updated_at"]?.Value<DateTime?>(),
                LastViewedAt = d["last_viewed_at"]?.Value<DateTime?>(),
                InitiallyPublishedAt = d["initially_published_at"]?.Value<DateTime?>(),
                LastEditedBy = lastEdit?["id"]?.Value<int?>(),
                LastEditedAt = lastEdit?["timestamp"]?.Value<DateTime?>(),
                ParametersCount = parameters?.Count ?? 0,
                ParametersJson = parameters?.ToString(Formatting.None),
                Url = GetMetabaseObjectUrl("dashboard", id),
                ModeratedStatus = moderatedStatus,
            };

            dashboards.Add(dashboard);
            // ProcessedDashboards and VerifiedDashboardIds hold raw ids and receive only
            // dashboards that passed every filter.
            ProcessedDashboards.Add(id);
            if (isVerified)
                VerifiedDashboardIds.Add(id);

            // Each kept dashboard costs one more request, awaited in turn. A null response or
            // missing dashcards adds no card mappings, but the dashboard is still returned.
            var detailResponse = await SendGetRequest<JObject>(_client, $"dashboard/{id}");
            var dashcards = detailResponse?["dashcards"] as JArray;
            if (dashcards is not null)
            {
                foreach (var dc in dashcards)
                {
                    var cardId = (dc["card"] as JObject)?["id"]?.ToString();
                    // Dashcards without a card object or card id are skipped.
                    if (string.IsNullOrEmpty(cardId)) continue;
                    // A card can appear on several dashboards; every parent dashboard is kept.
                    if (!CardToDashboards.ContainsKey(cardId))
                        CardToDashboards[cardId] = [];
                    CardToDashboards[cardId].Add(dashboard.UniqueId);
                }
            }
        }

        // The guard runs only when the verified filter was active, and its message includes the
        // outcome of the search probe.
        if (_settings.OnlyVerifiedDashboards)
        {
            // Dashboard verification relies only on the verified-search API.
            var searchProbeMessage =
                "dashboard verification relies on the verified-search API only " +
                $"(the deprecated GET /api/dashboard payload is not trusted for moderated_status); " +
                $"search API: {_searchProbeOutcome}";
            EnforceVerifiedFilterGuard("dashboards", verifiedFilterInputCount,
                verifiedFilterMatchCount, searchProbeMessage);
        }

        return dashboards;
    }
}
