/*
 * Builds the list of Metabase cards for ingestion and records their lineage. It takes the raw card
 * payloads, either a list stored earlier or one fetched from the card endpoint, and indexes them
 * by id. It then runs the moderation probes and filters each card by archived state, collection,
 * dashboard ingestion and verified status, turning the cards it keeps into MetabaseCard objects.
 * For each kept card it appends usage, data-source, column and field-dependency relations to the
 * caller's list and sums per-pass counters. ShouldIngestCard updates per-type verification tallies
 * in a struct passed by ref, which the verified-filter guards read after the loop, before the
 * outcome logs and SQL capture.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Collects and processes all available cards from the Metabase instance.
    /// </summary>
    /// <param name="relations">A list to which discovered lineage relations will be added during processing.</param>
    /// <param name="cardColumns">Optional list to which the columns of the processed cards are added.</param>
    /// <returns>A list of successfully processed <see cref="MetabaseCard"/> entities.</returns>
    public async Task<List<MetabaseCard>> CollectCardsAsync(List<MetabaseRelation> relations,
        List<MetabaseCardColumn>? cardColumns = null)
    {
        var processedCards = new List<MetabaseCard>();
        // Reuses _discoveredRawCards when it is set, so the card endpoint is only requested when
        // no earlier list was stored.
        var cards = _discoveredRawCards ?? await SendGetRequest<List<JObject>>(_client, "card");
        // A null payload ends the call with an empty list, before _rawCardsById is rebuilt, so
        // that dictionary keeps whatever it held before.
        if (cards == null)
        {
            await IngestionLogInfo(
                "Metabase moderation: card list unavailable (GET /api/card returned no payload) — no cards " +
                "ingested and no verified filter can apply");
            return processedCards;
        }

        // Rebuilt on every call with ordinal keys; payloads without an id are left out, and a
        // repeated id keeps the last payload seen.
        _rawCardsById = new Dictionary<string, JObject>(StringComparer.Ordinal);
        foreach (var raw in cards)
        {
            var rawId = raw["id"]?.ToString();
            if (!string.IsNullOrEmpty(rawId))
            {
                _rawCardsById[rawId] = raw;
            }
        }

        // Both probes run over the full, unfiltered card list before any card is skipped.
        await LogModerationProbe(cards);

        await ProbeCardDetailModeration(cards);

        // A struct passed by ref into ShouldIngestCard, so its increments land in this local;
        // passing a copy would lose every tally the guards below depend on.
        var verificationCounters = new CardVerificationCounters();
        var droppedDashboardOrphans = 0;
        var dashboardNativeCards = 0;
        var cardUsageEdges = 0;
        var tableCardUsageEdges = 0;
        var cardToTableTableId = 0;
        var cardToTableDataset = 0;
        var cardColumnArtifacts = 0;
        var cardColumnFromResultMetadata = 0;
        var cardColumnFromDatasetColumns = 0;
        var derivedCardDerivedFromCard = 0;
        var derivedCardDerivedToCard = 0;
        var cardsWithFieldDependencies = 0;
        var cardFieldDependencies = 0;
        var derivedCardSourceUnresolved = 0;
        // Each kept card is paired with its raw payload so CaptureCardSql can read the original
        // JSON after the loop.
        var cardsWithPayload = new List<(MetabaseCard Card, JObject Payload)>();
        foreach (var card in cards)
        {
            var cardId = card["id"]?.ToString();
            // Cards without an id are skipped without being counted anywhere.
            if (string.IsNullOrEmpty(cardId))
            {
                continue;
            }

            // A missing archived flag counts as not archived.
            if (_settings.IgnoreArchivedObjects && (card["archived"]?.Value<bool>() ?? false))
            {
                continue;
            }

            var dashboardId = card["dashboard_id"]?.ToString();
            var collectionId = card["collection_id"]?.ToString();

            // Only cards in a collection listed in FilteredCollections go further; a card with no
            // collection_id is dropped without being counted.
            if (!string.IsNullOrEmpty(collectionId) && FilteredCollections.Contains(collectionId))
            {
                // A card tied to a dashboard that is missing from ProcessedDashboards is dropped
                // as an orphan; for example, a card with dashboard_id 7 when dashboard 7 was not
                // processed raises droppedDashboardOrphans by one.
                if (!string.IsNullOrEmpty(dashboardId) && !ProcessedDashboards.Contains(dashboardId))
                {
                    droppedDashboardOrphans++;
                    continue;
                }

                var type = card["type"]?.ToString();
                if (string.IsNullOrEmpty(type))
                {
                    // An empty or missing type falls back to DefaultCardType, so ShouldIngestCard
                    // and the key lookup always receive a non-empty type.
                    type = DefaultCardType;
                }

                var rawModeratedStatus = GetOptionalString(card, ModeratedStatusProperty);
                // A card confirmed as verified by the search index counts as verified.
                var moderatedStatus = SearchVerifiedCardIds.Contains(cardId) ? VerifiedStatus : rawModeratedStatus;
                // Inheritance needs three things at once: the setting on, a dashboard id on the
                // card, and that dashboard in VerifiedDashboardIds.
                var inheritVerification = _settings.VerifiedDashboardImpliesItsCards && !string.IsNullOrEmpty(dashboardId) &&
                                          VerifiedDashboardIds.Contains(dashboardId);

                // Counted before the verified filter, so this figure includes dashboard cards that
                // ShouldIngestCard then drops.
                if (!string.IsNullOrEmpty(dashboardId) && FiltersVerificationOf(type))
                {
                    dashboardNativeCards++;
                }

                if (!ShouldIngestCard(type, cardId, moderatedStatus, inheritVerification, ref verificationCounters))
                {
                    continue;
                }

                var (uniqueId, parentKey, objectType) = GetCardKeysByType(cardId, type, collectionId, dashboardId);

                var metabaseCard = new MetabaseCard
                {
                    UniqueId = uniqueId,
                    ParentKey = parentKey,
                    Name = GetName(card["name"]?.ToString()),
                    Description = card["description"]?.ToString(),
                    Archived = card["archived"]?.Value<bool>() ?? false,
                    QueryType = card["query_type"]?.ToString(),
                    DatabaseId = card["database_id"]?.Value<int?>(),
                    TableId = card["table_id"]?.Value<int?>(),
                    CollectionId = card["collection_id"]?.Value<int?>(),
                    CreatorId = card["creator_id"]?.Value<int?>(),
                    MadePublicById = card["made_public_by_id"]?.Value<int?>(),
                    EnableEmbedding = card["enable_embedding"]?.Value<bool>() ?? false,
                    EntityId = card["entity_id"]?.ToString(),
                    CreatedAt = card["created_at"]?.Value<DateTime?>(),
                    UpdatedAt = card["updated_at"]?.Value<DateTime?>(),
                    PublicUuid = card["public_uuid"]?.ToString(),
                    CacheTtl = card["cache_ttl"]?.Value<int?>(),
                    ResultMetadata = card["result_metadata"]?.ToString(Formatting.None),
                    Type = type,
                    Url = GetMetabaseObjectUrl(objectType, cardId),
                    ModeratedStatus = moderatedStatus
                };

                // Only dashboard cards pass their parent key to the usage pass; other cards pass
                // null.
                var metabaseCardUsageParentKey = metabaseCard.IsDashboardCard()
                    ? metabaseCard.ParentKey
                    : null;
                var (usageEdges, tableUsageEdges) = ProcessCardUsages(
                    cardId, metabaseCard.UniqueId, metabaseCardUsageParentKey, relations);
                cardUsageEdges += usageEdges;
                tableCardUsageEdges += tableUsageEdges;

                var (trackedCardTableIdEdges, trackedCardDatasetEdges) = ProcessDataSources(metabaseCard.UniqueId, relations, card);
                cardToTableTableId += trackedCardTableIdEdges;
                cardToTableDataset += trackedCardDatasetEdges;

                // The same set is handed to the column pass and to the field-dependency pass; when
                // EmitCardColumns is off it reaches the dependency pass empty.
                var cardColumnKeys = new HashSet<string>(StringComparer.Ordinal);
                if (_settings.EmitCardColumns)
                {
                    var (columnArtifacts, fromResultMetadata, fromDatasetColumns,
                            derivedFromCardEdges, derivedToCardEdges, unresolvedSource) =
                        ProcessCardColumns(cardId, metabaseCard.UniqueId, card, cardColumns, relations, cardColumnKeys);
                    cardColumnArtifacts += columnArtifacts;
                    cardColumnFromResultMetadata += fromResultMetadata;
                    cardColumnFromDatasetColumns += fromDatasetColumns;
                    derivedCardDerivedFromCard += derivedFromCardEdges;
                    derivedCardDerivedToCard += derivedToCardEdges;
                    derivedCardSourceUnresolved += unresolvedSource;
                }

                if (_settings.EmitCardFieldDependencies)
                {
                    var (dependenciesWithDescriptor, dependenciesWithoutDescriptor) =
                        ProcessCardFieldDependencies(metabaseCard.UniqueId, card, cardColumnKeys, relations);
                    cardFieldDependencies += dependenciesWithDescriptor;
                    // Dependencies without a descriptor add to the same unresolved tally as
                    // unresolved column sources.
                    derivedCardSourceUnresolved += dependenciesWithoutDescriptor;
                    // A card counts once here, however many dependencies it produced.
                    if (dependenciesWithDescriptor > 0)
                    {
                        cardsWithFieldDependencies++;
                    }
                }

                cardsWithPayload.Add((metabaseCard, card));
                processedCards.Add(metabaseCard);
            }
        }

        // One summary string, built from the probe results, is passed to every guard that runs.
        var moderationProbeSummary =
            $"card list moderated_status: present={_cardModerationProbe.Item2} " +
            $"absent={_cardModerationProbe.Item3} null={_cardModerationProbe.Item4}; " +
            $"search API: {_searchProbeOutcome}";
        // Each guard runs only when that type's verified filter is on, using the eligible and kept
        // tallies for that type.
        if (_settings.FilterVerifiedQuestions)
        {
            EnforceVerifiedFilterGuard("questions", verificationCounters.QuestionEligible,
                verificationCounters.QuestionKept, moderationProbeSummary);
        }

        if (_settings.FilterVerifiedModels)
        {
            EnforceVerifiedFilterGuard("models", verificationCounters.ModelEligible,
                verificationCounters.ModelKept, moderationProbeSummary);
        }

        if (_settings.FilterVerifiedMetrics)
        {
            EnforceVerifiedFilterGuard("metrics", verificationCounters.MetricEligible,
                verificationCounters.MetricKept, moderationProbeSummary);
        }

        // Logged only when at least one dashboard orphan was dropped.
        if (droppedDashboardOrphans > 0)
        {
            _logger.LogInformation(
                $"Metabase cascade: dropped {droppedDashboardOrphans} dashboard-native cards whose dashboard was not ingested");
        }

        await LogDashboardCascadeOutcome(
            dashboardNativeCards,
            verificationCounters.KeptByDashboardInheritance,
            cardUsageEdges,
            tableCardUsageEdges);

        // Sums both routes; for example, 3 edges from table_id and 2 from the dataset query walk
        // give 5.
        var cardToTableArtifacts = cardToTableTableId + cardToTableDataset;
        _logger.LogInformation(
            $"Metabase lineage: cards={processedCards.Count} cardToTableEdges={cardToTableArtifacts} " +
            $"(fromTableId={cardToTableTableId}, fromDatasetQueryWalk={cardToTableDataset})");

        // Warns only when cards were kept but neither route produced a single card-to-table edge.
        if (processedCards.Count > 0 && cardToTableArtifacts == 0)
        {
            _logger.LogWarning(
                $"Metabase lineage pass emitted ZERO card→table edges over {processedCards.Count} cards — " +
                "neither top-level table_id nor any dataset_query source-table resolved to a scanned table. " +
                "Check the payload shapes (gotcha #44).");
        }

        await LogCardColumnOutcome(
            processedCards.Count, cardColumnArtifacts,
            cardColumnFromResultMetadata, cardColumnFromDatasetColumns);

        await LogDerivedLineageOutcome(
            derivedCardDerivedFromCard, derivedCardDerivedToCard, cardsWithFieldDependencies,
            cardFieldDependencies, derivedCardSourceUnresolved);

        // Runs last and receives only the cards that passed every filter.
        await CaptureCardSql(cardsWithPayload);

        return processedCards;
    }

    /// <summary>
    /// Applies the verified filter of the card's type and tallies eligible and kept cards per type.
    /// A card the filter would drop is kept when it inherits verification from its dashboard.
    /// </summary>
    private bool ShouldIngestCard(string type, string cardId, string? moderatedStatus, bool inheritVerification,
        ref CardVerificationCounters counters)
    {
        // Types outside the verified filter are kept and are not added to any tally.
        if (!FiltersVerificationOf(type)) return true;

        var verified = IsVerified(moderatedStatus, cardId, SearchVerifiedCardIds);
        // For example, an unverified card on a verified dashboard with inheritance on gives
        // verified false and kept true, so it raises both its type's Kept count and
        // KeptByDashboardInheritance.
        var kept = verified || inheritVerification;
        switch (type)
        {
            case ModelCardType: counters.ModelEligible++; if (kept) counters.ModelKept++; break;
            case MetricCardType: counters.MetricEligible++; if (kept) counters.MetricKept++; break;
            // Every type other than model and metric, the default type included, is tallied as a
            // question.
            default: counters.QuestionEligible++; if (kept) counters.QuestionKept++; break;
        }

        // Counted only when dashboard inheritance alone kept the card.
        if (kept && !verified) counters.KeptByDashboardInheritance++;
        return kept;
    }

    /// <summary>
    /// Per-type verification tallies gathered while collecting cards.
    /// </summary>
    private struct CardVerificationCounters
    {
        public int QuestionEligible;
        public int QuestionKept;
        public int ModelEligible;
        public int ModelKept;
        public int MetricEligible;
        public int MetricKept;
        public int KeptByDashboardInheritance;
    }
}
