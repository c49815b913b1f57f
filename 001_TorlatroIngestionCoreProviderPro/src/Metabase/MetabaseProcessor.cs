/*
 * Scans a Metabase instance over HTTP and writes its databases, tables, fields, collections,
 * dashboards, cards, card columns and relations as entity rows, returning one (string, string)
 * pair per saved entity kind. Process is the only entry point: it stores the client and settings
 * in fields, probes the server version and verified search, then fetches each entity kind in a
 * fixed order before saving. The probes fill shared instance state (verified id sets, moderation
 * counts, outcome strings) that VerificationDataUsable and the moderation summary read later. Log
 * lines go to the standard logger, and some are mirrored into the ingestion log through a wrapper
 * that swallows sink failures.
 */
using Torlatro.Ingestion.Core.Provider.Common;
using System.Net;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using System.Net.Http.Headers;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    private readonly string _outPath;
    private readonly ILogger<MetabaseProcessor> _logger;
    private readonly IIngestionLogger _ingestionLogger;
    // Null = no wiring (tests / design).
    private readonly SensitiveLoggingOptions? _sensitiveLogging;

    public MetabaseProcessor(ILogger<MetabaseProcessor> logger, string outPath,
        IIngestionLogger? ingestionLogger = null, SensitiveLoggingOptions? sensitiveLogging = null)
    {
        _logger = logger;
        _outPath = outPath;
        // The fallback means _ingestionLogger is never null, so the logging helpers call it
        // without a null check.
        _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
        _sensitiveLogging = sensitiveLogging;
    }

    // Connect-phase log lines are mirrored into the shared ingestion log.
    // Logging is best-effort: a failing log sink must never abort ingestion.
    private Task IngestionLogInfo(string message)
        => IngestionLogWrite(SeverityEnum.Information, message);

    private Task IngestionLogWarning(string message)
        => IngestionLogWrite(SeverityEnum.Warning, message);

    /// <summary>
    /// Every severity is wrapped with IngestionLog.Info and the "Metabase" source; only the
    /// separately passed severity tells a warning from an info line.
    /// </summary>
    private async Task IngestionLogWrite(SeverityEnum severity, string message)
    {
        try
        {
            await _ingestionLogger.Log(severity, IngestionLog.Info(message, "Metabase"));
        }
        catch (Exception ex)
        {
            // Logging is best-effort — record the failure the standard way instead of dropping it
            // silently.
            _logger.LogWarning($"Metabase: could not write to the ingestion log ({ex.GetType().Name}: {ex.Message}) - the scan continues");
        }
    }

    /// <summary>
    /// Set only by Process; every request helper reached from Process uses it, so none of them
    /// works before Process has run.
    /// </summary>
    private HttpClient _client;
    /// <summary>
    /// Holds MetabaseSettings.Default until Process replaces it, so the filter flags read in
    /// LogModerationSummary reflect the caller's settings only after Process starts.
    /// </summary>
    private MetabaseSettings _settings = MetabaseSettings.Default;

    private const int MaxCompileFailuresMirroredToIngestionLog = 25;
    private const int MaxCompileReasonLength = 500;

    private List<string> FilteredCollections = new();
    private readonly HashSet<string> PersonalCollectionIds = new();
    private HashSet<string> ProcessedDatabases = new();
    private HashSet<string> ProcessedTables = new();
    private readonly HashSet<string> ProcessedFields = new();
    private readonly HashSet<string> UnrecognizedFieldRefTags = new();
    private HashSet<string> ProcessedDashboards = new();
    private readonly HashSet<string> VerifiedDashboardIds = new();
    private Dictionary<string, List<string>> CardToDashboards = new();
    private readonly HashSet<string> SearchVerifiedCardIds = new();
    private readonly HashSet<string> SearchVerifiedDashboardIds = new();
    private string _searchProbeOutcome = "not probed";
    private string _searchProbeFeOutcome = "not probed";
    private (int total, int present, int absent, int nullCount) _cardModerationProbe;
    private string? _metabaseVersion;
    /// <summary>
    /// Ordinal comparison: card ids are matched case-sensitively, character by character.
    /// </summary>
    private Dictionary<string, JObject> _rawCardsById = new(StringComparer.Ordinal);

    private const int MetricResolutionMaxDepth = 5;
    private const string DefaultCardType = "question";
    private const string ModelCardType = "model";
    private const string MetricCardType = "metric";
    private const string ModeratedStatusProperty = "moderated_status";
    private const string VerifiedStatus = "verified";
    private const string SqlKindNative = "native";
    private const string SqlKindMbqlCompiled = "mbql-compiled";
    private const double VerifiedFilterWarnDropRatio = 0.9;

    private string UiUrl = "";

    private const string DiscoveryPrefix = "Metabase verification discovery:";
    private const string ModerationReviewsProperty = "moderation_reviews";
    private const int DiscoverySampleSize = 5;
    private const int DiscoveryMaxKeyValues = 8;
    private const int DiscoveryMaxWalkDepth = 8;
    private const int DiscoveryMaxWalkNodes = 20000;
    private const int DiscoveryMaxValueLength = 24;
    private List<JObject>? _discoveredRawCards;

    public async Task<IReadOnlyCollection<(string,string)>> Process(HttpClient client, MetabaseSettings settings)
    {
        // Both fields must be assigned before any probe below, because the probes read _client and
        // _settings rather than taking them as arguments.
        _client = client;
        _settings = settings;
        SetUiUrl(client.BaseAddress.ToString());

        var result = new List<(string, string)>();
        var relations = new List<MetabaseRelation>();

        // Runs before ProcessDatabases so that the version can be stamped onto each database
        // afterwards; a failed probe yields null and the scan continues.
        _metabaseVersion = await ProbeMetabaseVersion();

        if (settings.DiagnoseVerificationSources)
        {
            await RunVerificationDiscovery();
        }

        // Must precede card collection: VerificationDataUsable and the moderation summary read the
        // id sets and outcome string this fills.
        await ProbeSearchVerified();

        _logger.LogInformation("Processing databases");

        var databases = await ProcessDatabases();
        foreach (var database in databases) database.MetabaseVersion = _metabaseVersion;
        var tables = databases.SelectMany(x => x.Tables).ToList();
        var fields = tables.SelectMany(x => x.Fields).ToList();

        _logger.LogInformation("Processing collections");

        var collectionsRegex = string.IsNullOrWhiteSpace(settings.CollectionsFilterRegexp)
            ? null
            : Torlatro.Ingestion.Shared.Security.TenantPattern.Compile(settings.CollectionsFilterRegexp);

        var collections = await FetchCollections(collectionsRegex);

        _logger.LogInformation("Processing dashboards");

        var dashboards = await FetchDashboards();

        _logger.LogInformation("Processing cards");

        var cardColumns = new List<MetabaseCardColumn>();
        var cards = await CollectCardsAsync(relations, cardColumns);

        // Runs after both cards and dashboards are fetched, since whether a personal collection is
        // empty depends on both lists.
        collections = DropEmptyPersonalCollections(collections, cards, dashboards);

        result.Add(SaveEntity(databases.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Database));
        result.Add(SaveEntity(tables.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Table));
        result.Add(SaveEntity(fields.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Field));
        // Personal and non-personal collections come from one list but are saved under separate
        // entity keys, split on IsPersonal.
        result.Add(SaveEntity(collections.Where(x => !x.IsPersonal).Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Collection));
        result.Add(SaveEntity(collections.Where(x => x.IsPersonal).Select(x => x.ToRow()).ToList(), MetabaseEntityKey.PersonalCollection));
        result.Add(SaveEntity(dashboards.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Dashboard));

        // IsDashboardCard is checked first, so a dashboard card is saved as a dashboard card
        // whatever its Type; other cards go by Type, and any Type other than model or metric,
        // including null, falls into the question group.
        var groupedCards = cards.ToLookup(
            c => c.IsDashboardCard() ? "dashboard"
                 : c.Type == ModelCardType ? ModelCardType
                 : c.Type == MetricCardType ? MetricCardType
                 : DefaultCardType);

        // Indexing a lookup with a key that has no members yields an empty sequence, so each card
        // kind is still saved, possibly with zero rows.
        result.Add(SaveEntity(groupedCards["dashboard"].Select(x => x.ToRow()).ToList(), MetabaseEntityKey.DashboardCard));
        result.Add(SaveEntity(groupedCards[DefaultCardType].Select(x => x.ToRow()).ToList(), MetabaseEntityKey.CollectionCard));
        result.Add(SaveEntity(groupedCards[ModelCardType].Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Model));
        result.Add(SaveEntity(groupedCards[MetricCardType].Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Metric));
        result.Add(SaveEntity(cardColumns.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.CardColumn));

        // Relations gathered during card collection are deduplicated before saving.
        relations = RemoveDuplicateRelations(relations);
        result.Add(SaveEntity(relations.Select(x => x.ToRow()).ToList(), MetabaseEntityKey.Relation));

        return result;
    }

    // Top-level version probe.
    private async Task<string?> ProbeMetabaseVersion()
    {
        try
        {
            var properties = await SendGetRequest<JObject>(_client, "session/properties");
            // Reads version.tag from the session properties payload; a missing or non-object
            // "version" gives null rather than throwing.
            var tag = (properties?["version"] as JObject)?["tag"]?.ToString();
            _logger.LogInformation("Metabase version probe: version.tag=" + (string.IsNullOrWhiteSpace(tag) ? "(unknown)" : tag));
            // A blank tag is normalised to null, so callers see either a real tag or null.
            return string.IsNullOrWhiteSpace(tag) ? null : tag;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Metabase version probe failed: " + ex.Message);
            return null;
        }
    }

    // Verification is probed through the Search endpoint's `verified=true`.
    // Paginated.
    private const int SearchProbePageSize = 100;
    // The filter treats a failed probe as a fail-open scan, so the multi-page walk needs a hard
    // cap against a server that never reports enough pages.
    private const int SearchProbeMaxPages = DiscoveryMaxWalkNodes / SearchProbePageSize;
    /// <summary>
    /// Page cap works out to 20000 / 100 = 200 pages.
    /// </summary>
    private const int DriftTagsLoggedMax = 5;

    private async Task ProbeSearchVerified()
    {
        var offset = 0;
        try
        {
            // Starts true and is cleared only on a natural end; if the loop runs all 200 pages
            // without a break, the flag stays set and the cap warning below fires.
            var stoppedAtPageCap = true; // cleared when paging ends naturally (empty page / no total left)
            for (var page = 0; page < SearchProbeMaxPages; page++)
            {
                var response = await SendGetRequest<JObject>(_client,
                    "search?verified=true&models=card&models=dataset&models=metric&models=dashboard" +
                    $"&limit={SearchProbePageSize}&offset={offset}");

                var data = response?["data"] as JArray;
                // A missing or empty "data" array ends paging as a natural stop.
                if (data is null || data.Count == 0)
                {
                    stoppedAtPageCap = false;
                    break;
                }

                foreach (var item in data)
                {
                    var id = item["id"]?.ToString();
                    // Items whose id fails IsId are skipped and land in neither set.
                    if (!IsId(id)) continue;

                    // Reads the item's "model" property (the constant's value); "dashboard" goes
                    // to the dashboard set and every other model to the card set.
                    if (item[ModelCardType]?.ToString() == "dashboard")
                        { SearchVerifiedDashboardIds.Add(id!); }
                    else
                        { SearchVerifiedCardIds.Add(id!); }
                }

                offset += data!.Count;
                var total = response!.Value<int?>("total");
                // Stops when the reported total is reached or a short page arrives. Example:
                // total=250 gives pages of 100, 100, 50; offset reaches 250 after the third page
                // and paging ends. Without a total, the short page alone ends it.
                if ((total.HasValue && offset >= total.Value) || data.Count < SearchProbePageSize)
                {
                    stoppedAtPageCap = false;
                    break;
                }
            }

            if (stoppedAtPageCap)
                _logger.LogWarning("Metabase verified-search probe stopped at the page cap (" + SearchProbeMaxPages +
                    " pages x " + SearchProbePageSize + " = " + DiscoveryMaxWalkNodes +
                    " items) — verified items " +
                    "beyond the cap are treated as UNVERIFIED by the verified filters");

            _searchProbeOutcome = $"ok ({SearchVerifiedCardIds.Count} verified cards, " +
                $"{SearchVerifiedDashboardIds.Count} verified dashboards)";
            _searchProbeFeOutcome = $"ok (cards={SearchVerifiedCardIds.Count} " +
                $"dashboards={SearchVerifiedDashboardIds.Count})";
            _logger.LogInformation("Metabase verified-search probe: " + _searchProbeOutcome);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.PaymentRequired)
        {
            _searchProbeOutcome = "unavailable (HTTP 402 — verified search is a paid Metabase feature on this instance)";
            _searchProbeFeOutcome = "unavailable (HTTP 402, paid Metabase feature)";
            _logger.LogInformation("Metabase verified-search probe: " + _searchProbeOutcome);
        }
        catch (Exception ex)
        {
            _searchProbeOutcome = "unavailable (" + ex.Message + ")";
            // The ingestion-log variant records only the exception type name, keeping the
            // exception message out of that sink; the full message goes only to the standard
            // logger.
            _searchProbeFeOutcome = "unavailable (" + ex.GetType().Name + ")";
            _logger.LogInformation("Metabase verified-search probe: " + _searchProbeOutcome +
                " — relying on list-payload moderated_status only");
        }
    }

    // Forensic probe: records the `moderated_status` value distribution across all
    // fetched cards. No behaviour change; one log line.
    private async Task LogModerationProbe(List<JObject> rawCards)
    {
        var present = 0;
        var absent = 0;
        var nullCount = 0;
        // Case-insensitive set: "Verified" and "verified" are reported once, in sorted order.
        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in rawCards)
        {
            // Three buckets: a missing key counts as absent, an explicit JSON null counts as null,
            // and any other value counts as present. Example: cards
            // {"moderated_status":"verified"}, {"moderated_status":null} and {} give present=1
            // null=1 absent=1.
            if (!card.ContainsKey(ModeratedStatusProperty)) { absent++; continue; }
            if (card[ModeratedStatusProperty]!.Type == JTokenType.Null) { nullCount++; continue; }

            present++;
            values.Add(card[ModeratedStatusProperty]!.ToString());
        }

        // These counts feed VerificationDataUsable, so this probe must run before anything reads
        // that flag.
        _cardModerationProbe = (rawCards.Count, present, absent, nullCount);
        _logger.LogInformation($"Metabase moderation probe: cards={rawCards.Count} present={present} absent={absent} null={nullCount} " +
            $"values=[{string.Join(", ", values)}]");

        // Operators need to know whether the verification metadata the connection yielded is
        // usable — surface this in the ingestion log.
        await LogModerationSummary(rawCards.Count, present, absent, nullCount, values);
    }

    private async Task LogModerationSummary(int total, int present, int absent, int nullCount,
        IEnumerable<string> values)
    {
        // Keep the reported vocabulary while REDACTING anything not in the strict token shape:
        // moderated_status is a free text display field, so an arbitrary value must not reach a
        // shareable sink.
        var redactedValues = values.Select(RedactStatusToken).ToList();

        // Lists only the verified filters the settings enable; with none enabled the summary
        // prints "none".
        var verifiedFilters = new List<string>();
        if (_settings.FilterVerifiedQuestions) verifiedFilters.Add("questions");
        if (_settings.FilterVerifiedModels) verifiedFilters.Add("models");
        if (_settings.FilterVerifiedMetrics) verifiedFilters.Add("metrics");
        if (_settings.OnlyVerifiedDashboards) verifiedFilters.Add("dashboards");
        // Captured once so the summary reports the same usability value that was computed from the
        // probes at this point.
        var usable = VerificationDataUsable;

        await IngestionLogInfo(
            $"Metabase moderation: cards={total} present={present} absent={absent} null={nullCount} " +
            $"values=[{string.Join(", ", redactedValues)}] | verified-search: {_searchProbeFeOutcome} | " +
            $"verified filters requested: {(verifiedFilters.Count > 0 ? string.Join(",", verifiedFilters) : "none")} | " +
            $"verification data usable: {(usable ? "yes" : "no")}");
    }

    // Fetches the detail payload of the first card and logs whether it carries moderated_status.
    private async Task ProbeCardDetailModeration(List<JObject> rawCards)
    {
        // Takes the first card whose id passes IsId; with no such card the method returns without
        // any request.
        var firstId = rawCards.Select(c => c["id"]?.ToString()).FirstOrDefault(IsId);
        if (firstId is null)
            return;
        try
        {
            var detail = await SendGetRequest<JObject>(_client, "card/" + firstId);
            // Reports one of three forms: the quoted value, "null" for an explicit JSON null, or
            // "absent" when the key is missing or the response is null.
            var status = detail is not null && detail.ContainsKey(ModeratedStatusProperty)
                ? (detail[ModeratedStatusProperty]!.Type == JTokenType.Null ? "null" : $"'{detail[ModeratedStatusProperty]}'")
                : "absent";
            _logger.LogInformation("Metabase moderation detail probe: GET card/" + firstId + " moderated_status=" + status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Metabase moderation detail probe failed for card " + firstId + ": " + ex.Message);
        }
    }

    // Values inside the strict status token shape stay reported; anything else is replaced by
    // its length only.
    private static string RedactStatusToken(string value)
        => ModerationStatusToken.IsMatch(value) ? value : $"<string:{value.Length} chars, not logged>";

    /// <summary>Fail-open flag: when the environment yields NO verification data at all (no
    /// moderated_status anywhere, verified-search unavailable) the verified filters are skipped —
    /// scanning is never blocked by this metadata.</summary>
    private bool VerificationDataUsable
        => _cardModerationProbe.present > 0 || SearchVerifiedCardIds.Count > 0 || SearchVerifiedDashboardIds.Count > 0;
}
