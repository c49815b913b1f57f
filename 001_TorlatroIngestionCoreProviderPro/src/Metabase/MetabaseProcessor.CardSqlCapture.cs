/*
 * Extracts each Metabase card's SQL and works out its dashboard relations, along with helpers for
 * verified filtering, HTTP reads, output files, UI links and a diagnostic verification pass.
 * CaptureCardSql walks the cards in order and writes QuerySql and QuerySqlKind onto each card
 * object in place: native text from ExtractNativeSql comes first, and otherwise the MBQL bodies
 * from BuildCompileCandidates are tried one by one through CompileMbqlToNativeSql and
 * SendCompileRequest. Failures are logged per card through ReportCompileFailure, and a summary is
 * written at the end. In the discovery pass, DiscoverCardList fills _discoveredRawCards, which
 * DiscoverCardDetail then reads, so the first must run before the second.
 */
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Torlatro.Ingestion.Shared;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Adds relations for every dashboard that uses the card and returns how many of each kind were
    /// added. For example, dashboards [d1, d1, d2] with own key d2 and lineage on give two
    /// core_used_in edges, one core_hasDataSource edge from d1, and a result of (2, 1). A card
    /// missing from CardToDashboards adds nothing and returns (0, 0).
    /// </summary>
    private (int UsageLineage, int DashboardEdges) ProcessCardUsages(
        string cardId,
        string cardUniqueId,
        string ownDashboardKey,
        List<MetabaseRelation> relations)
    {
        if (!CardToDashboards.TryGetValue(cardId, out var dashboards))
        {
            return (0, 0);
        }

        var usageLineage = 0;
        var dashboardEdges = 0;
        // Removes duplicates only within this one card's dashboard list, using an exact ordinal
        // match. Repeats across calls are not caught here.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var dashboardKey in dashboards)
        {
            if (!seen.Add(dashboardKey))
            {
                continue;
            }

            usageLineage++;
            relations.Add(new MetabaseRelation { FromObjectKey = cardUniqueId, ToObjectKey = dashboardKey, Name = "core_used_in" });

            // When this setting is off, only core_used_in edges are emitted, so dashboardEdges
            // stays 0.
            if (!_settings.EmitDashboardCardLineage)
            {
                continue;
            }

            // The dashboard passed as ownDashboardKey still gets its core_used_in edge above, but
            // no reverse data-source edge.
            if (string.Equals(dashboardKey, ownDashboardKey, StringComparison.Ordinal))
            {
                continue;
            }

            relations.Add(new MetabaseRelation { FromObjectKey = dashboardKey, Name = "core_hasDataSource", ToObjectKey = cardUniqueId });
            dashboardEdges++;
        }

        return (usageLineage, dashboardEdges);
    }

    /// <summary>
    /// Cards are handled one at a time and each compile call is awaited in turn. skippedCount
    /// covers both a disabled compile setting and a card with nothing to compile. A failed card
    /// keeps QuerySql unchanged and the loop moves on.
    /// </summary>
    private async Task CaptureCardSql(List<(MetabaseCard Card, JObject RawCard)> cards)
    {
        var nativeCount = 0;
        var compiledCount = 0;
        var failedCount = 0;
        var skippedCount = 0;

        foreach (var (card, rawCard) in cards)
        {
            var datasetQuery = rawCard["dataset_query"] as JObject;

            // Native SQL is the raw query body on the card's dataset_query, whether it
            // sits at the root (v1, Custom SQL) or in stages[].native (v2). MBQL carries
            // no native, so a structured card skips straight to the compiled path below.
            var nativeSql = ExtractNativeSql(datasetQuery);
            // A blank or whitespace-only native body counts as no native SQL, so the card falls
            // through to compiling.
            if (!string.IsNullOrWhiteSpace(nativeSql))
            {
                card.QuerySql = nativeSql;
                card.QuerySqlKind = SqlKindNative;
                nativeCount++;
                continue;
            }

            if (!_settings.CompileMbqlToSql)
            {
                skippedCount++;
                continue;
            }

            // An empty candidate list means neither a legacy body, a legacy-shaped dataset_query
            // nor a staged dataset_query was found.
            var candidates = BuildCompileCandidates(rawCard, datasetQuery);
            if (candidates.Count == 0)
            {
                skippedCount++;
                continue;
            }

            var outcome = await CompileMbqlToNativeSql(candidates);
            if (outcome.Sql != null)
            {
                card.QuerySql = outcome.Sql;
                card.QuerySqlKind = SqlKindMbqlCompiled;
                compiledCount++;
                continue;
            }

            // The count is incremented before the call, so the first failure arrives with
            // failedSoFar = 1.
            failedCount++;
            await ReportCompileFailure(card, rawCard, outcome.Failures, failedCount);
        }

        await LogSqlCaptureSummary(cards.Count, nativeCount, compiledCount, failedCount, skippedCount);
    }

    private async Task ReportCompileFailure(MetabaseCard card, JObject rawCard, IReadOnlyList<string> failures, int failedSoFar)
    {
        // The failure texts from all candidates are joined with " | " so each attempt's reason
        // stays visible.
        var reason = "(SQL left empty, the scan continues): " + string.Join(" | ", failures);

        _logger.LogWarning($"Metabase SQL compile failed for card {rawCard["id"]} {reason}");

        // With a limit of N, failures 1 to N are also mirrored to the ingestion log. Later
        // failures reach only _logger.
        if (failedSoFar <= MaxCompileFailuresMirroredToIngestionLog)
        {
            // Mirrored as WARN, deliberately not ERROR: a failed compile keeps the
            // card and the scan carries on.
            await IngestionLogWarning($"Metabase SQL compile failed for card {rawCard["id"]} \"{card.Name}\" {reason}");
        }
    }

    // The native SQL body, joined across every stage that carries one. Without any
    // native stage, the legacy v1 statement at dataset_query.native.query is used.
    private static string? ExtractNativeSql(JObject? datasetQuery)
    {
        // A card with no dataset_query object yields null here and goes on to the compile path.
        if (datasetQuery is null)
        {
            return null;
        }

        var stageSql = new List<string>();
        if (datasetQuery["stages"] is JArray stages)
        {
            foreach (var stage in stages)
            {
                var native = stage[SqlKindNative];
                // A stage's native value may be a plain string or an object holding "query". For
                // example, stages carrying "a" and {query: "b"} are trimmed and joined as
                // "a\n\nb".
                var sql = native?.Type == JTokenType.String
                    ? native.ToString()
                    : (native as JObject)?["query"]?.ToString();
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    stageSql.Add(sql.Trim());
                }
            }
        }

        // Stage SQL takes priority; the root native.query is read only when no stage produced
        // text.
        if (stageSql.Count > 0)
        {
            return string.Join("\n\n", stageSql);
        }

        var rootSql = (datasetQuery[SqlKindNative] as JObject)?["query"]?.ToString();
        return string.IsNullOrWhiteSpace(rootSql) ? null : rootSql.Trim();
    }

    // Every query body Metabase could compile from, in order of preference:
    //   1. legacy_query, when it carries an MBQL "query";
    //   2. dataset_query in the legacy shape (with "query");
    //   3. a copy of a staged dataset_query, with "database" taken from the card's
    //      database_id when it is missing.
    private static List<JObject> BuildCompileCandidates(JObject rawCard, JObject? datasetQuery)
    {
        var candidates = new List<JObject>();

        // legacy_query may arrive as an object or as a JSON string; it is kept only when it holds
        // a "query" member.
        var legacyQuery = ParseLegacyQuery(rawCard["legacy_query"]);
        if (legacyQuery?["query"] != null)
        {
            candidates.Add(legacyQuery);
        }

        // The dataset_query instance itself is added, not a copy, so it must not be modified
        // later.
        if (datasetQuery?["query"] is JObject)
        {
            candidates.Add(datasetQuery);
        }

        // Only the copy is aligned to the card's database; the original
        // dataset_query above is left untouched on purpose.
        if (datasetQuery?["stages"] != null)
        {
            // A deep clone keeps rawCard's own dataset_query unchanged when "database" is filled
            // in.
            var aligned = (JObject)datasetQuery.DeepClone();
            // A missing key and an explicit JSON null are treated alike. For example, {stages:
            // [...], database: null} on a card with database_id 7 becomes database: 7 in the copy.
            if (aligned["database"] == null || aligned["database"]!.Type == JTokenType.Null)
            {
                var cardDatabase = rawCard["database_id"];
                if (cardDatabase != null && cardDatabase.Type != JTokenType.Null)
                {
                    aligned["database"] = cardDatabase;
                }
            }

            candidates.Add(aligned);
        }

        return candidates;
    }

    /// <summary>
    /// Returns null for a missing token, an empty object, a non-string scalar, a blank string or
    /// unparsable text. Only a non-empty object or a string that parses to an object gets through.
    /// </summary>
    private static JObject? ParseLegacyQuery(JToken? legacyQuery)
    {
        if (legacyQuery is null)
        {
            return null;
        }

        if (legacyQuery is JObject asObject)
        {
            return asObject.HasValues ? asObject : null;
        }

        if (legacyQuery.Type != JTokenType.String)
        {
            return null;
        }

        var text = legacyQuery.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JObject.Parse(text);
        }
        catch (JsonReaderException)
        {
            return null;
        }
    }

    // Compiles each candidate query to native SQL, keeping the FIRST one that yields
    // a query. A failure is collected and the next candidate is tried.
    private async Task<CompileOutcome> CompileMbqlToNativeSql(List<JObject> candidates)
    {
        // These failures are returned even on success, so the outcome also records the candidates
        // that failed before the one that worked.
        var failures = new List<string>();

        foreach (var payload in candidates)
        {
            var shape = DescribeCompilePayload(payload);
            try
            {
                var (response, failure) = await SendCompileRequest(payload);
                if (failure != null)
                {
                    failures.Add(shape + ": " + failure);
                    continue;
                }

                // The response may be null if the body deserialises to nothing; a missing or blank
                // "query" is recorded as a failure, not accepted.
                var sql = response?["query"]?.ToString();
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    return new CompileOutcome(sql.Trim(), failures);
                }
                failures.Add(shape + ": Metabase answered without a query");
            }
            catch (Exception exception)
            {
                // Exceptions from sending or deserialising are recorded per candidate and never
                // rethrown, so one broken payload cannot stop the later candidates.
                failures.Add(shape + ": " + exception.Message);
            }
        }

        return new CompileOutcome(null, failures);
    }

    private async Task<(JObject? Response, string? Failure)> SendCompileRequest(JObject payload)
    {
        // The relative path resolves against the client's base address, so that address must
        // already point at the API root.
        using var request = new HttpRequestMessage(HttpMethod.Post, "dataset/native")
        {
            Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"),
        };
        // No retries on a server error, and a non-success answer is logged at debug level only.
        request.Options.Set(LoggingRetryHttpHandler.RetryInternalServerErrorOption, false);
        request.Options.Set(LoggingRetryHttpHandler.NonSuccessLogLevelOption, LogLevel.Debug);
        using var response = await _client.SendAsync(request);
        // The body is read before the status check so a failed answer can be described from
        // Metabase's message.
        var body = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return (JsonConvert.DeserializeObject<JObject>(body), null);
        }

        await response.LogErrorBodyAtDebugAsync("Metabase", _logger, _sensitiveLogging);
        return (null, DescribeCompileFailure(response, body));
    }

    private static string DescribeCompileFailure(HttpResponseMessage response, string body)
    {
        // TrimEnd removes the trailing space when ReasonPhrase is empty, for example giving
        // "[500]" rather than "[500] ".
        var status = $"[{(int)response.StatusCode}] {response.ReasonPhrase}".TrimEnd();
        var reason = ReadMetabaseMessage(body);

        if (string.IsNullOrWhiteSpace(reason))
        {
            return status;
        }

        // Only the Metabase message is truncated to MaxCompileReasonLength; the status prefix is
        // always kept whole.
        return status + ": " + (reason.Length > MaxCompileReasonLength ? reason[..MaxCompileReasonLength] : reason);
    }

    private static string? ReadMetabaseMessage(string body)
    {
        try
        {
            // A body that is not a JSON object, or a "message" that is not a string, yields null,
            // so only the status is reported.
            var message = JObject.Parse(body)["message"];
            return message?.Type == JTokenType.String ? message.Value<string>() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // No SQL text anywhere in this description.
    private static string DescribeCompilePayload(JObject payload) =>
        payload["stages"] == null ? "legacy payload" : "lib payload";

    /// <summary>
    /// The status comparison ignores case, and a null status simply fails it. A card counts as
    /// verified if either the status matches or its id appears in the search results.
    /// </summary>
    private static bool IsVerified(string? moderatedStatus, string id, HashSet<string> searchVerifiedIds) =>
        string.Equals(moderatedStatus, VerifiedStatus, StringComparison.OrdinalIgnoreCase) ||
        searchVerifiedIds.Contains(id);

    // One flag per content kind: "model", "metric" or "question". A question is
    // anything that is neither a model nor a metric, including unrecognised types.
    private bool FiltersVerificationOf(string cardType) => cardType switch
    {
        ModelCardType => _settings.FilterVerifiedModels,
        MetricCardType => _settings.FilterVerifiedMetrics,
        _ => _settings.FilterVerifiedQuestions,
    };

    // `eligible` is the count before the verified filter, `kept` the count after it.
    private void EnforceVerifiedFilterGuard(string category, int eligible, int kept, string verificationSources)
    {
        if (eligible == 0)
        {
            return; // nothing was eligible anyway; the filter removed nothing
        }

        if (kept == 0 && !VerificationDataUsable)
        {
            // "Zero marked verified" cannot be told apart from verification being
            // unreadable, so proceeding would hard-delete the whole category on a
            // false premise.
            throw new InvalidOperationException(
                $"Metabase verified filter would drop 100% of {category} ({eligible} of {eligible}) " +
                "AND no verification source returned any data, so 'nothing is verified' cannot be distinguished from " +
                "'verification could not be read'. Aborting instead of hard-deleting the whole category. " +
                $"{verificationSources}. Disable the verified filter, or make verification readable on this instance.");
        }

        if (kept == 0)
        {
            // Verification IS readable and genuinely reports none of this kind verified.
            // Proceed, but warn loudly because this WILL empty the category.
            var zero = $"Metabase verified filter kept 0 of {eligible} {category} — verification is " +
                       $"readable and none of them are marked verified. {verificationSources}. " +
                       $"This category will be empty; untick its toggle if that is not intended.";
            _logger.LogWarning(zero);
            // This method is synchronous, so the mirrored warning is waited on by blocking until
            // the async call finishes.
            IngestionLogWarning(zero).GetAwaiter().GetResult();
            return;
        }

        var dropped = eligible - kept;
        // The cast avoids integer division. With 100 eligible and 8 kept, 92/100 gives 0.92, which
        // is then compared with VerifiedFilterWarnDropRatio. Integer division would give 0.
        if ((double)dropped / eligible >= VerifiedFilterWarnDropRatio)
        {
            _logger.LogWarning(
                $"Metabase verified filter dropped {dropped} of {eligible} {category} (>=90%). " +
                $"Verify this is intended. {verificationSources}.");
        }
    }

    /// <summary>
    /// A non-success answer is passed to EnsureSuccessOrThrowAsync before the body is read; the
    /// deserialised value can be default when the body is "null".
    /// </summary>
    private async Task<T> SendGetRequest<T>(HttpClient client, string endpoint)
    {
        var response = await client.GetAsync(endpoint);
        await response.EnsureSuccessOrThrowAsync("Metabase", _logger, _sensitiveLogging);

        var responseContent = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<T>(responseContent);
    }

    // Absent or null → null.
    private static string? GetOptionalString(JObject obj, string propertyName)
    {
        // Any other token type, including an empty string, is returned as its ToString text.
        JToken token = obj[propertyName];
        return token != null && token.Type != JTokenType.Null ? token.ToString() : null;
    }

    private (string EntityName, string Path) SaveEntity(List<object?[]> rows, MetabaseEntityKey entityKey)
    {
        // ChangeExtension replaces everything after the last dot in the name. So "cards" becomes
        // cards.json, while "a.b" would become a.json. File.CreateText overwrites an existing
        // file.
        var path = Path.ChangeExtension(Path.Combine(_outPath, entityKey.Name), "json");

        using var sw = File.CreateText(path);
        using var w = new JsonTextWriter(sw) { Formatting = Formatting.Indented };
        JsonSerializer serializer = new();
        serializer.Serialize(w, rows);
        return (entityKey.Name, path);
    }

    /// <summary>
    /// int.TryParse accepts a leading sign and surrounding whitespace, so "-5" passes. Numbers
    /// outside the Int32 range, and non-numeric keys, fail.
    /// </summary>
    private static bool IsId(string input)
    {
        if (string.IsNullOrEmpty(input))
            return false;

        return int.TryParse(input, out _);
    }

    private static List<MetabaseRelation> RemoveDuplicateRelations(IEnumerable<MetabaseRelation> entities)
    {
        // GroupBy keeps groups in order of first appearance, so the first relation of each (from,
        // to, name) triple survives in its original position.
        return entities
            .GroupBy(e => new { e.FromObjectKey, e.ToObjectKey, e.Name })
            .Select(g => g.First())
            .ToList();
    }

    private string GetName(string input)
    {
        const int maxLength = 200;

        // A null input becomes "", and longer text is cut to its first 200 characters; for
        // example, a 250-character name loses its last 50.
        return (input ?? "").Length <= maxLength ? input ?? "" : input![..maxLength];
    }

    private void SetUiUrl(string baseUrl)
    {
        // The UI root: every object's URL is this plus "/{path}/{id}", so a
        // trailing "/api" is dropped.
        var uiUrl = baseUrl.TrimEnd('/');
        // Trailing slashes are trimmed first, so a base ending in "/api/" loses both the slash and
        // "/api". The comparison ignores case.
        if (uiUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            uiUrl = uiUrl[..^"/api".Length];
        }

        UiUrl = uiUrl;
    }

    private string GetMetabaseObjectUrl(string path, string id)
    {
        // SetUiUrl must have run first; otherwise UiUrl is whatever it held before and the link
        // lacks a proper root.
        return $"{UiUrl}/{path}/{id}";
    }

    // --- Verification-sources discovery pass -------------------------------
    // A diagnostic-only pass, enabled by DiagnoseVerificationSources: it asks the
    // instance, per endpoint, whether verification data is visible. It only logs
    // endpoints, statuses, key names and counts - no SQL text, no names, no user
    // details - and changes no ingested data. A pass that cannot complete logs
    // that and carries on: it must never fail the scan.
    private async Task RunVerificationDiscovery()
    {
        await DiscoveryLog("===== BEGIN — DiagnoseVerificationSources=true, diagnostic only, no ingested data is changed =====", false);
        await DiscoveryLog("logging only endpoints, HTTP statuses, JSON key names, counts and short lowercase token values; never SQL, object names or user details", false);
        await DiscoveryLog("instance: version.tag=" + (_metabaseVersion ?? "(unknown)") + " | probing the endpoints that may carry verification; read-only, nothing ingested is changed", true);

        try
        {
            // The probes run one after another in the listed order. The collection initializer
            // awaits each in turn, which lets DiscoverCardList store cards before
            // DiscoverCardDetail reads them.
            var licensing = await DiscoverTokenFeatures();

            var carriers = new List<string?>
            {
                await DiscoverCardList(),
                await DiscoverCardDetail(),
                await DiscoverVerifiedSearch(),
                await DiscoverPlainCardSearch(),
                await DiscoverDashboardDetail(),
                await DiscoverCollectionItems(),
            };
            carriers.AddRange(await DiscoverModerationReviewApi());

            // Each probe returns a label only when it saw verification data, so nulls mark
            // endpoints that showed none.
            var found = carriers.Where(c => c != null).ToList();
            await DiscoveryLog(
                found.Count > 0
                    ? "VERDICT: verification data FOUND on — " + string.Join("; ", found)
                    : "VERDICT: NO probed endpoint returned verification data",
                true);
            await DiscoveryLog("VERDICT: licensing — " + licensing, true);
        }
        catch (Exception exception)
        {
            // Any exception from a probe ends the remaining probes but is only logged. The END
            // marker in finally is still written.
            await DiscoveryLog($"pass aborted unexpectedly ({exception.GetType().Name}: {exception.Message}) — the scan continues unaffected", true);
        }
        finally
        {
            await DiscoveryLog("===== END =====", false);
        }
    }

    private async Task<string> DiscoverTokenFeatures()
    {
        var response = await DiscoveryGet("session/properties");
        // A non-object body covers both a failed request and an unexpected JSON shape; either way
        // licensing is reported as unknown.
        if (response.Body is not JObject properties)
        {
            await DiscoveryLog("[1] GET session/properties -> " + response.Status, true);
            return "unknown (session/properties unavailable)";
        }

        if (properties["token-features"] is not JObject features)
        {
            await DiscoveryLog("[1] GET session/properties -> " + response.Status + " | token-features: ABSENT (the instance reports no enterprise token map at all)", true);
            return "no token-features map — nothing on this instance is licensed for verification";
        }

        // Only features set to boolean true are listed, sorted by ordinal name so the log line is
        // stable from run to run.
        var enabled = features.Properties()
            .Where(p => p.Value.Type == JTokenType.Boolean && p.Value.Value<bool>())
            .Select(p => p.Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        var contentVerification = FeatureState(features, "content-verification");
        var officialCollections = FeatureState(features, "official-collections");

        await DiscoveryLog(
            $"[1] GET session/properties -> {response.Status} | token-features total={features.Count} " +
            $"enabled={enabled.Count} | content-verification={contentVerification} " +
            $"official-collections={officialCollections} | enabled=[{string.Join(", ", enabled)}]",
            true);
        return "content-verification=" + contentVerification + " official-collections=" + officialCollections;
    }

    private async Task<string?> DiscoverCardList()
    {
        var response = await DiscoveryGet("card");
        if (response.Body is not JArray list)
        {
            await DiscoveryLog("[2] GET card (list) -> " + response.Status, true);
            return null;
        }

        var cards = list.OfType<JObject>().ToList();
        // Kept for DiscoverCardDetail, which samples ids from this list before falling back to
        // search.
        _discoveredRawCards = cards;
        var sample = cards.Take(DiscoverySampleSize).ToList();
        var classification = ClassifyProperty(cards, ModeratedStatusProperty);

        await DiscoveryLog(
            $"[2] GET card (list) -> {response.Status} | items={cards.Count} | {classification.Item4} | " +
            $"keys(first {sample.Count}): {InspectVerificationKeys(sample).Item1}",
            true);
        // A first tuple value above zero is taken to mean at least one card carried the property;
        // the fourth value is the printable summary.
        return classification.Item1 > 0 ? "[2] card list moderated_status" : null;
    }

    private async Task<string?> DiscoverCardDetail()
    {
        // Ids come from the stored card list, filtered by IsId and capped at DiscoverySampleSize.
        // The list may be null if the card-list probe failed.
        var ids = (_discoveredRawCards ?? new List<JObject>())
            .Select(c => c["id"]?.ToString())
            .Where(IsId)
            .Take(DiscoverySampleSize)
            .Select(id => id!)
            .ToList();

        if (ids.Count == 0)
        {
            // The search fallback is used only when the stored list gave no numeric id.
            ids = SearchIds((await DiscoveryGet("search?models=card&limit=5")).Body, "card", DiscoverySampleSize);
        }

        if (ids.Count == 0)
        {
            await DiscoveryLog("[3] GET card/{id} (detail) -> skipped, no card id available to sample", true);
            return null;
        }

        var (status, details) = await SampleDetails("card", ids);
        var classification = ClassifyProperty(details, ModeratedStatusProperty);
        var reviews = DescribeModerationReviews(details);

        await DiscoveryLog(
            $"[3] GET card/{{id}} (detail, sample={ids.Count}) -> {status} | {classification.Item4} | {reviews.Item2} | keys: {InspectVerificationKeys(details).Item1}",
            true);
        // moderated_status takes precedence; moderation_reviews is reported only when no sampled
        // detail carried a status.
        if (classification.Item1 > 0)
        {
            return "[3] card detail moderated_status";
        }

        return reviews.Item1 > 0 ? "[3] card detail moderation_reviews" : null;
    }
}
