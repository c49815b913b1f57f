/*
 * Converts Metabase JSON into ingestion entities: the database listing, each table and field of a
 * database object, collections, dashboards and two run-summary log entries. Table and field keys
 * are an entity short name, a pipe and the Metabase id. Each key is also added to the shared
 * ProcessedTables and ProcessedFields sets. Collection helpers do four jobs: build keys, abort or
 * warn when the collections regex keeps too few, re-root children whose parent was filtered out,
 * and prune personal collections with nothing beneath them. Dashboards come from GET dashboard,
 * with a paged search-and-hydrate fallback. The logging methods write to both the logger and the
 * ingestion log.
 */
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Torlatro.Ingestion.Shared;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Requests the "database" endpoint and converts each entry of its "data" array through
    /// GetMetabaseDataBaseObject. Entries for which that call returns null are left out, so the
    /// result can be shorter than the listing.
    /// </summary>
    private async Task<List<MetabaseDatabase>> ProcessDatabases()
    {
        List<MetabaseDatabase> finalDatabases = new();

        JObject? processDbResponse = await SendGetRequest<JObject>(_client, "database");
        // A null response ends the run with an empty list instead of an exception. A missing
        // "data" key is handled the same way by the empty-array fallback below.
        if (processDbResponse == null) return new List<MetabaseDatabase>();

        foreach (JToken item in processDbResponse["data"] ?? new JArray())
        {
            MetabaseDatabase? processedDb = await GetMetabaseDataBaseObject((JObject)item);
            if (processedDb != null) finalDatabases.Add(processedDb);
        }

        return finalDatabases;
    }

    /// <summary>
    /// Builds one MetabaseTable per usable entry of the database object's "tables" array. Each
    /// table is parented to dbObjectKey, and its fields are built from the same table JSON. A
    /// missing "tables" key yields an empty list.
    /// </summary>
    private List<MetabaseTable> ProcessTables(JObject databaseInfo,
        string dbObjectKey)
    {
        _logger.LogInformation($"Processing tables for database {dbObjectKey}");

        List<MetabaseTable> finalTables = new();
        JToken tables = databaseInfo["tables"] ?? new JArray();

        foreach (JToken item in tables)
        {
            // A null item or a non-object token is skipped instead of failing the whole batch.
            JObject? table = item as JObject;
            if (table == null) continue;
            string? tableId = table["id"]?.ToString();
            // Entries without an id are skipped, because the id is the only source of the table
            // key.
            if (string.IsNullOrEmpty(tableId)) continue;

            // For a table id of 42 the key is Table.ShortName followed by "|42". ProcessFields
            // uses this key as the parent key of every field.
            string tableKey = MetabaseEntityKey.Table.ShortName + "|" + tableId;

            // Missing numeric and boolean values fall back to 0 or false, except Active, CreatedAt
            // and UpdatedAt, which stay null. FieldCount, SegmentCount and MetricCount count array
            // elements and are 0 when the key is absent or not an array.
            MetabaseTable baseTable = new MetabaseTable
            {
                UniqueId = tableKey,
                ParentKey = dbObjectKey,
                Name = GetName(table["name"]?.ToString()),
                Schema = table["schema"]?.ToString(),
                Description = table["description"]?.ToString(),
                EntityType = table["entity_type"]?.ToString(),
                ViewCount = table.Value<int?>("view_count") ?? 0,
                ShowInGettingStarted = table.Value<bool?>("show_in_getting_started") ?? false,
                Active = table.Value<bool?>("active"),
                VisibilityType = table["visibility_type"]?.ToString(),
                FieldOrder = table["field_order"]?.ToString(),
                IsUpload = table.Value<bool?>("is_upload") ?? false,
                InitialSyncStatus = table["initial_sync_status"]?.ToString(),
                DisplayName = table["display_name"]?.ToString(),
                EstimatedRowCount = table.Value<long?>("estimated_row_count") ?? 0,
                CreatedAt = table.Value<DateTime?>("created_at"),
                UpdatedAt = table.Value<DateTime?>("updated_at"),
                Caveats = table["caveats"]?.ToString(),
                PointsOfInterest = table["points_of_interest"]?.ToString(),
                FieldCount = (table["fields"] as JArray)?.Count ?? 0,
                SegmentCount = (table["segments"] as JArray)?.Count ?? 0,
                MetricCount = (table["metrics"] as JArray)?.Count ?? 0
            };

            finalTables.Add(baseTable);
            // The key is recorded in the shared set as soon as the table is accepted, before and
            // regardless of how many fields it has.
            ProcessedTables.Add(tableKey);

            // The fields are attached after the table is already in the list. This is fine because
            // the list holds the same object.
            List<MetabaseField> fields = ProcessFields(tableKey, table);
            baseTable.Fields = fields;
        }

        return finalTables;
    }

    /// <summary>
    /// Builds one MetabaseField per usable entry of the table's "fields" array and parents each to
    /// tableObjectKey. Fields without an id are skipped.
    /// </summary>
    private List<MetabaseField> ProcessFields(string tableObjectKey,
        JObject table)
    {
        _logger.LogInformation($"Processing fields for table {tableObjectKey}");

        List<MetabaseField> finalFields = new();
        JToken fields = table["fields"] ?? new JArray();

        foreach (JToken item in fields)
        {
            // A null item or a non-object token is skipped instead of failing the whole batch.
            JObject? field = item as JObject;
            if (field == null) continue;
            string? fieldId = field["id"]?.ToString();
            if (string.IsNullOrEmpty(fieldId)) continue;

            // Missing or non-object "fingerprint" and "global" values become empty objects. The
            // statistic lookups below then yield null instead of throwing.
            JObject fingerprint = field["fingerprint"] as JObject ?? new JObject();
            JObject globalStats = fingerprint["global"] as JObject ?? new JObject();

            string fieldKey = MetabaseEntityKey.Field.ShortName + "|" + fieldId;
            // Unlike tables, the field key is recorded before the field object is built.
            ProcessedFields.Add(fieldKey);

            // DistinctCount and NilPercent come from fingerprint.global under the keys
            // "distinct-count" and "nil%". Settings and the fingerprint are stored as compact JSON
            // text. FingerprintJson is null when the fingerprint is missing or empty, and Settings
            // is null when absent.
            MetabaseField baseField = new MetabaseField
            {
                UniqueId = fieldKey,
                ParentObjectKey = tableObjectKey,
                Name = GetName(field.Value<string>("name")),
                Description = field.Value<string>("description"),
                DatabaseType = field.Value<string>("database_type"),
                BaseType = field.Value<string>("base_type"),
                EffectiveType = field.Value<string>("effective_type"),
                SemanticType = field.Value<string>("semantic_type"),
                DisplayName = field.Value<string>("display_name"),
                Position = field.Value<int?>("position") ?? 0,
                DatabasePosition = field.Value<int?>("database_position") ?? 0,
                Active = field.Value<bool?>("active"),
                VisibilityType = field.Value<string>("visibility_type"),
                PreviewDisplay = field.Value<bool?>("preview_display"),
                HasFieldValues = field.Value<string>("has_field_values"),
                DatabaseRequired = field.Value<bool?>("database_required") ?? false,
                DatabaseIsAutoIncrement = field.Value<bool?>("database_is_auto_increment") ?? false,
                DatabaseIndexed = field.Value<bool?>("database_indexed"),
                DatabasePartitioned = field.Value<bool?>("database_partitioned"),
                FkTargetFieldId = field.Value<int?>("fk_target_field_id"),
                JsonUnfolding = field.Value<bool?>("json_unfolding") ?? false,
                CustomPosition = field.Value<int?>("custom_position"),
                FingerprintVersion = field.Value<int?>("fingerprint_version") ?? 0,
                CreatedAt = field.Value<DateTime?>("created_at"),
                UpdatedAt = field.Value<DateTime?>("updated_at"),
                LastAnalyzed = field.Value<DateTime?>("last_analyzed"),
                Caveats = field.Value<string>("caveats"),
                PointsOfInterest = field.Value<string>("points_of_interest"),
                Settings = field["settings"]?.ToString(Formatting.None),
                DistinctCount = globalStats.Value<long?>("distinct-count"),
                NilPercent = globalStats.Value<double?>("nil%"),
                FingerprintJson = fingerprint.HasValues ? fingerprint.ToString(Formatting.None) : null
            };

            finalFields.Add(baseField);
        }

        return finalFields;
    }

    /// <summary>
    /// The entity file a collection belongs under. Personal collections (each
    /// user's sandbox) are a distinct entity from team collections — see
    /// <see cref="PersonalCollectionIds"/>.
    /// </summary>
    private string CollectionKey(string collectionId) =>
        (PersonalCollectionIds.Contains(collectionId)
            ? MetabaseEntityKey.PersonalCollection.ShortName
            : MetabaseEntityKey.Collection.ShortName) + "|" + collectionId;

    /// <summary>
    /// Collections filter guard: any eligible collections with 0 survivors aborts;
    /// ≥90% dropped warns.
    /// </summary>
    private void EnforceCollectionsRegexGuard(Regex? regex, int eligible, int kept)
    {
        // With no regex, or nothing eligible, there is no filter outcome to judge.
        if (regex == null || eligible == 0) return;
        // Zero survivors out of a non-zero eligible count stops the run by throwing, so no
        // ingestion output is produced.
        if (kept == 0)
            throw new InvalidOperationException(
                $"Metabase collections filter '{regex}' matched 0 of {eligible} collections. " +
                $"Aborting the ingestion instead of hard-deleting every collection, dashboard " +
                $"and card (contents cascade with their collection). Fix or clear the " +
                $"CollectionsFilterRegexp setting.");
        int dropped = eligible - kept;
        // With 20 eligible and 2 kept, dropped is 18 and the ratio 18 / 20.0 = 0.9 is compared
        // with VerifiedFilterWarnDropRatio. The double cast keeps integer division from turning
        // the ratio into 0.
        if (dropped / (double)eligible >= VerifiedFilterWarnDropRatio)
            _logger.LogWarning($"Metabase collections filter '{regex}' dropped {dropped} of " +
                $"{eligible} collections (>=90%) — their dashboards and cards are dropped with " +
                $"them. Verify this is intended.");
    }

    /// <summary>
    /// Post-processing for Metabase collections:
    /// 1) Resolves missing parent keys back to null (external/root-level parents)
    /// </summary>
    private void PostProcessCollections(
        List<MetabaseCollection> collections,
        HashSet<string> processedCollectionIds)
    {
        // Collections without a parent are already root-level and are left alone.
        foreach (MetabaseCollection collection in collections)
        {
            if (string.IsNullOrEmpty(collection.ParentKey))
                continue;

            // The parent key is looked up directly in processedCollectionIds, so that set must
            // hold values in the same form as ParentKey. Children are mutated in place, and only
            // the immediate parent is checked.
            if (!processedCollectionIds.Contains(collection.ParentKey))
            {
                // Parent collection was excluded by CollectionsFilterRegexp.
                // Elevate child to root level.
                collection.ParentKey = null;
            }
        }
    }

    /// <summary>
    /// Drops personal collections (each user's own sandbox) that hold no card or
    /// dashboard, directly or through their children. Only active when
    /// IgnoreEmptyPersonalCollections is set.
    /// </summary>
    private List<MetabaseCollection> DropEmptyPersonalCollections(
        List<MetabaseCollection> collections,
        List<MetabaseCard> cards,
        List<MetabaseDashboard> dashboards)
    {
        // When the setting is off, or there are no collections, the same list instance is returned
        // unchanged.
        if (!_settings.IgnoreEmptyPersonalCollections || collections.Count == 0) return collections;

        // Only direct content counts here: a collection is "with content" when some card or
        // dashboard names it as its ParentKey. Deeper content is found through the recursion over
        // children.
        HashSet<string> keysWithContent = cards.Select(c => c.ParentKey)
            .Concat(dashboards.Select(d => d.ParentKey)).ToHashSet();
        // Groups collections by parent so the recursion can find each collection's children
        // without rescanning the list.
        Dictionary<string, List<MetabaseCollection>> childrenByParent = collections
            .Where(c => !string.IsNullOrEmpty(c.ParentKey)).GroupBy(c => c.ParentKey)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Memo of each collection's verdict, keyed by UniqueId. Every collection is evaluated at
        // most once, even when reached both from the top-level scan and through its parent.
        Dictionary<string, bool> droppable = new();
        bool EmptyPersonalSubtree(MetabaseCollection c)
        {
            if (!droppable.TryGetValue(c.UniqueId!, out bool known)) {
                droppable[c.UniqueId!] = false; // a Metabase parent cycle must not loop forever
                // A collection is droppable only when it is personal (listed in
                // PersonalCollectionIds or owned by a positive user id), holds no card or
                // dashboard itself, and every child is droppable too. For example, personal A with
                // a child B that holds a card keeps both, because B is not droppable. A
                // non-personal child also keeps its parent.
                known = droppable[c.UniqueId!] = (PersonalCollectionIds.Contains(c.UniqueId!)
                    || LooksLikePersonalOwnerId(c.OwnerIdentifier))
                    && !keysWithContent.Contains(c.UniqueId!)
                    && (!childrenByParent.TryGetValue(c.UniqueId!, out var children)
                        || children.TrueForAll(EmptyPersonalSubtree));
            }
            return known;
        }

        // Order of the remaining collections is preserved. A child of a kept parent can still be
        // dropped on its own.
        var kept = collections.Where(c => !EmptyPersonalSubtree(c)).ToList();
        int dropped = collections.Count - kept.Count;
        if (dropped > 0)
            _logger.LogInformation(
                $"Metabase collections hygiene: dropped {dropped} empty personal collections " +
                $"(IgnoreEmptyPersonalCollections)");
        return kept;
    }

    // A personal collection names its owner by a positive user id.
    private static bool LooksLikePersonalOwnerId(string? ownerId) =>
        int.TryParse(ownerId, out var id) && id > 0;

    /// <summary>
    /// Dashboard discovery. GET /api/dashboard is tried first; if that request fails,
    /// dashboards are enumerated via search and hydrated one by one.
    /// </summary>
    private async Task<List<JObject>> FetchDashboardList()
    {
        // Any exception from the endpoint triggers the search fallback. A null response is instead
        // treated as zero dashboards and does not fall back.
        try
        {
            List<JObject> viaEndpoint = await SendGetRequest<List<JObject>>(_client, "dashboard")
                                        ?? new List<JObject>();
            _logger.LogInformation($"Metabase dashboards enumerated via GET /api/dashboard: {viaEndpoint.Count}");
            return viaEndpoint;
        }
        catch (Exception e)
        {
            _logger.LogWarning("GET /api/dashboard unavailable (" + e.Message
                              + ") — the endpoint is deprecated by Metabase; falling back to search-based dashboard enumeration");
        }

        // Reached only after the endpoint call threw, because the try block returns on success.
        var viaSearch = await EnumerateDashboardsViaSearch();
        _logger.LogInformation($"Metabase dashboards enumerated via search fallback: {viaSearch.Count}"
                              + (viaSearch.Count == 0 ? " — ZERO dashboards from the fallback; check search paging/permissions" : ""));
        return viaSearch;
    }

    /// <summary>
    /// Pages through search results for dashboards, skips archived ones and hydrates
    /// each via GET dashboard/{id}. A dashboard that fails to hydrate is skipped; a
    /// failing page ends the walk with whatever was gathered so far.
    /// </summary>
    private async Task<List<JObject>> EnumerateDashboardsViaSearch()
    {
        List<JObject> dashboards = new();
        // Offset advances by the rows actually returned, not by the page size, so short pages do
        // not skip results.
        int offset = 0;
        try
        {
            // The page cap bounds the walk even if the server keeps returning full pages and no
            // total.
            for (int page = 0; page < SearchProbeMaxPages; page++)
            {
                JObject? searchResponse = await SendGetRequest<JObject>(
                    _client, $"search?models=dashboard&limit={SearchProbePageSize}&offset={offset}");

                JArray? data = searchResponse?["data"] as JArray;
                // A null response, a missing "data" array or an empty page all mean there is
                // nothing further to read.
                if (data == null || data.Count == 0) break;

                foreach (JObject row in data.OfType<JObject>())
                {
                    string? id = row["id"]?.ToString();
                    if (!IsId(id)) continue;
                    // Rows without an "archived" flag are treated as not archived and are
                    // hydrated.
                    if (row["archived"]?.Value<bool>() == true) continue;
                    try
                    {
                        // Each dashboard is fetched in full, because callers expect the same
                        // payload shape as from GET dashboard.
                        JObject? dashboard = await SendGetRequest<JObject>(_client, "dashboard/" + id);
                        if (dashboard != null) dashboards.Add(dashboard);
                    }
                    catch (Exception ex)
                    {
                        // A single failing dashboard must not discard the dashboards gathered so far.
                        _logger.LogWarning("Dashboard " + id + " could not be hydrated via GET dashboard/{id}: " + ex.Message);
                    }
                }

                offset += data.Count;

                // searchResponse is known to be non-null here, because data came from it. If
                // SearchProbePageSize were 50 and total 120, offsets would reach 50, 100 and 120,
                // and the walk would stop at 120.
                int? total = searchResponse!.Value<int?>("total");
                if (total.HasValue && offset >= total.Value) break;
                // A page shorter than the requested size is treated as the last page when no
                // usable total was given.
                if (data.Count < SearchProbePageSize) break;
            }
        }
        catch (Exception e)
        {
            // The caller still receives whatever was hydrated before the failure.
            _logger.LogWarning("Search-based dashboard enumeration failed: " + e.Message);
        }

        return dashboards;
    }

    /// <summary>
    /// Writes summary lines about verified-dashboard card inheritance and dashboard-to-card
    /// placements, to both the logger and the ingestion log.
    /// </summary>
    private async Task LogDashboardCascadeOutcome(int dashboardNativeUnderVerifiedFilter, int keptByInheritance,
        int placements, int lineageEdges)
    {
        // The inheritance line is written only when some dashboard-native cards were subject to
        // the verified filter.
        if (dashboardNativeUnderVerifiedFilter > 0)
        {
            string inheritanceMessage = "Metabase verified-dashboard inheritance: VerifiedDashboardImpliesItsCards="
                + (_settings.VerifiedDashboardImpliesItsCards ? "on" : "off") + " "
                + $"verifiedDashboards={VerifiedDashboardIds.Count} "
                + $"dashboardNativeCardsUnderVerifiedFilter={dashboardNativeUnderVerifiedFilter} "
                + $"keptByInheritance={keptByInheritance}";
            _logger.LogInformation(inheritanceMessage);
            await IngestionLogInfo(inheritanceMessage);
        }

        // With no placements there is no lineage outcome to report.
        if (placements == 0) return;

        // Placements that did not become edges are counted as dashboard-native. For example, 10
        // placements and 7 edges give 3.
        int nativePlacements = placements - lineageEdges;
        string detail = _settings.EmitDashboardCardLineage
            ? $" ({nativePlacements} placement(s) are dashboard-native cards — expressed by the hierarchy, not by an edge)"
            : " (EmitDashboardCardLineage is off — dashboards keep core_used_in only, which the metamodel does not draw as lineage)";
        string lineageMessage = "Metabase dashboard lineage: EmitDashboardCardLineage="
            + (_settings.EmitDashboardCardLineage ? "on" : "off") + " "
            + $"cardPlacements={placements} dashboardToCardEdges={lineageEdges}{detail}";
        _logger.LogInformation(lineageMessage);
        await IngestionLogInfo(lineageMessage);
    }

    /// <summary>
    /// Summarises card-column extraction and then warns about at most one zero-count pattern. The
    /// checks run in order, and each one returns early.
    /// </summary>
    private async Task LogCardColumnOutcome(int cardCount, int columnsTotal, int columnsWithFieldId, int columnEdges)
    {
        // When columns are disabled, only this notice is logged and every other check is skipped.
        if (!_settings.EmitCardColumns)
        {
            const string disabledMessage = "Metabase card columns: EmitCardColumns=false — emitting an EMPTY card_column file (the message type must stay present, gotcha #49)";
            _logger.LogInformation(disabledMessage);
            await IngestionLogInfo(disabledMessage);
            return;
        }

        string summary = $"Metabase card columns: cards={cardCount} columns={columnsTotal} "
            + $"withFieldId={columnsWithFieldId} columnEdges={columnEdges}";
        _logger.LogInformation(summary);
        await IngestionLogInfo(summary);

        if (UnrecognizedFieldRefTags.Count > 0)
        {
            // Tags are sorted ordinally so repeated runs log them in the same order, and each tag
            // passes through RedactStatusToken before logging.
            List<string> tags = UnrecognizedFieldRefTags
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(RedactStatusToken)
                .ToList();
            List<string> shown = tags.Take(DriftTagsLoggedMax).ToList();
            // The list is capped at DriftTagsLoggedMax. With 12 tags and a cap of 10, the line
            // ends with ", … (+2 more)".
            string tagList = string.Join(", ", shown)
                + (tags.Count > shown.Count ? $", … (+{tags.Count - shown.Count} more)" : "");
            string tagWarning = "Metabase card columns: unrecognised field_ref tag(s) [" + tagList
                + "] — bucketed as 'expression' so nothing breaks, but these columns get NO lineage. "
                + "Metabase may have changed field_ref serialisation (gotcha #44).";
            _logger.LogWarning(tagWarning);
            await IngestionLogWarning(tagWarning);
        }

        // Cards that yielded no columns at all are checked first, because the later checks assume
        // some columns exist.
        if (cardCount > 0 && columnsTotal == 0)
        {
            string noColumns = $"Metabase card columns: ZERO columns over {cardCount} cards — no card "
                + "carried a parseable result_metadata array. Check the payload shape (gotcha #44).";
            _logger.LogWarning(noColumns);
            await IngestionLogInfo(noColumns);
            return;
        }

        // Columns exist, but none gave a field id, so no column lineage could be formed.
        if (columnsTotal > 0 && columnsWithFieldId == 0)
        {
            string noFieldIds = $"Metabase card columns: {columnsTotal} columns but NONE carried an integer "
                + "field_ref — column lineage will be empty. Expected roughly 3 in 4 columns to carry one; "
                + "check whether field_ref changed shape (gotcha #44).";
            _logger.LogWarning(noFieldIds);
            await IngestionLogInfo(noFieldIds);
            return;
        }

        // Field ids were found, but none produced an edge. This is reported last, since it only
        // makes sense when the earlier counts are non-zero.
        if (columnsWithFieldId > 0 && columnEdges == 0)
        {
            string noEdges = $"Metabase card columns: {columnsWithFieldId} columns reference a field by id "
                + "but ZERO lineage edges were emitted — every referenced field was outside the scanned set. "
                + "Check that the scanning key can see the source databases.";
            _logger.LogWarning(noEdges);
            await IngestionLogInfo(noEdges);
        }
    }
}
