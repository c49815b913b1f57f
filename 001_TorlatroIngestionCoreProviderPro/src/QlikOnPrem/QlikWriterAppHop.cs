using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Draws the apps that wrote the QVD headers the producer pass left without an upstream. A header's CreatorDoc is matched
/// by id against the QRS app list, and only a unique match counts. Writers in an excluded stream are skipped, and writers
/// whose lineage was not already read are bounded by a cap.
/// </summary>
internal sealed class QlikWriterAppHop
{
    internal const int DefaultMaxApps = 200;

    private enum Decision { Drawn, Excluded, Capped }

    /// The QRS app ids, keyed by their lower-case form.
    private readonly Dictionary<string, string> _qrs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _inScope;
    private readonly HashSet<string> _lineageRead;
    private readonly HashSet<string> _excluded;
    private readonly Dictionary<string, Decision> _decided = new(StringComparer.Ordinal);
    private readonly SortedSet<string> _drawn = new(StringComparer.Ordinal);
    private int _slotsUsed;

    public QlikWriterAppHop(
        int maxApps,
        IEnumerable<string> qrsAppIds,
        IEnumerable<string> inScopeAppIds,
        IEnumerable<string> lineageReadAppIds,
        IEnumerable<string> excludedAppIds)
    {
        // Zero or a negative maxApps falls back to DefaultMaxApps, so the cap is always at least
        // 1.
        Cap = maxApps > 0 ? maxApps : DefaultMaxApps;
        foreach (var id in qrsAppIds)
        {
            // TryAdd keeps the first id seen when two differ only by case, which maps a
            // lower-cased CreatorDoc id back to the QRS spelling.
            _qrs.TryAdd(id.ToLowerInvariant(), id);
        }

        _inScope = new HashSet<string>(inScopeAppIds, StringComparer.OrdinalIgnoreCase);
        _lineageRead = new HashSet<string>(lineageReadAppIds, StringComparer.OrdinalIgnoreCase);
        _excluded = new HashSet<string>(excludedAppIds, StringComparer.OrdinalIgnoreCase);
    }

    public QlikWriterAppStats Stats { get; } = new();

    public int Cap { get; }

    public IReadOnlyCollection<string> DrawnApps => _drawn;

    /// The headers the producer pass left with no upstream are grouped by the app that wrote them, and each writer's
    /// lineage is added to the builder for its headers.
    public void Draw(
        QlikSourceLineageBuilder builder,
        IReadOnlyCollection<QlikQvdHeader> headers,
        IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        // Files that already have an upstream are left to the producer pass.
        var segmented = builder.FilesWithUpstream();

        var byApp = new SortedDictionary<string, List<QlikQvdHeader>>(StringComparer.Ordinal);
        // Ordering by SourceKey, with byApp sorted by app id, keeps the order in which writers
        // take cap slots the same from run to run.
        foreach (var header in headers.OrderBy(h => h.SourceKey, StringComparer.Ordinal))
        {
            if (header.Lineage.Count == 0 || !builder.HoldsSource(header.SourceKey))
            {
                continue;
            }

            if (segmented.Contains(header.SourceKey))
            {
                Stats.SegmentedByProducerPass++;
                continue;
            }

            Stats.HeadersWithoutUpstream++;
            if (string.IsNullOrWhiteSpace(header.CreatorDoc))
            {
                Stats.WithoutCreator++;
                continue;
            }

            Stats.WithCreator++;

            // appIds is empty when the CreatorDoc holds no app id, and that is what tells
            // CreatorNotAnApp apart from CreatorNotInQrs below.
            var appIds = QlikProducerScriptPass.AppIdsOf(header.CreatorDoc);
            var ids = appIds
                .Select(id => _qrs.GetValueOrDefault(id))
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // ids holds every distinct app id the header names once it is looked up against the QRS app list; the header
            // joins the writer's list only when that is exactly one, otherwise each miss is sorted into its own stat so a
            // run shows why the file was left facing its source.
            if (ids.Count != 1)
            {
                if (ids.Count > 1)
                {
                    Stats.CreatorAmbiguous++;
                }
                else if (appIds.Count == 0)
                {
                    Stats.CreatorNotAnApp++;
                }
                else
                {
                    Stats.CreatorNotInQrs++;
                }
            }
            else
            {
                if (!byApp.TryGetValue(ids[0], out var group))
                {
                    byApp[ids[0]] = group = [];
                }

                group.Add(header);
            }
        }

        // Each app is decided once, so its headers all fall the same way; a capped or excluded app
        // adds its header count to the stats but only one writer.
        foreach (var (appId, written) in byApp)
        {
            var decision = Decide(appId);
            if (decision == Decision.Excluded)
            {
                Stats.HeadersExcluded += written.Count;
                continue;
            }

            if (decision == Decision.Capped)
            {
                Stats.HeadersCapped += written.Count;
                continue;
            }

            // A writer whose lineage was already read is not read again.
            var scanned = _lineageRead.Contains(appId);
            foreach (var header in written)
            {
                // lineageRead is true only for a writer whose lineage was not read before, so an
                // already-read writer gets its qvd->app edge without being read again.
                builder.AddWriterAppLineage(header, appId, drawSources: !scanned, dataConnections, Stats);
            }
        }
    }

    /// Decides once per app whether it is drawn, excluded or over the cap; only an app whose lineage was not already read
    /// spends a cap slot.
    private Decision Decide(string appId)
    {
        if (_decided.TryGetValue(appId, out var known))
        {
            return known;
        }

        Decision decision;
        // Exclusion is checked before the lineage-read test, so an excluded app is never drawn,
        // even when its lineage was already read.
        if (_excluded.Contains(appId))
        {
            Stats.WritersExcluded++;
            decision = Decision.Excluded;
        }
        else if (_lineageRead.Contains(appId))
        {
            // The app's lineage was already read, so it costs no cap slot.
            Stats.WritersScanned++;
            decision = Decision.Drawn;
        }
        else if (_slotsUsed >= Cap)
        {
            Stats.WritersCapped++;
            decision = Decision.Capped;
        }
        else
        {
            _slotsUsed++;
            if (_inScope.Contains(appId))
            {
                Stats.WritersInScopeNotOpened++;
            }
            else
            {
                Stats.WritersOutsideScope++;
            }

            decision = Decision.Drawn;
        }

        if (decision == Decision.Drawn)
        {
            _drawn.Add(appId);
        }

        // The decision is cached so that a later call for the same app neither counts the stats
        // again nor spends another slot.
        _decided[appId] = decision;
        return decision;
    }

    /// The summary line of what the hop found, why a writer was left out, and the edges dropped because they would close
    /// a cycle. A reached cap is marked, since it leaves writers out of the model.
    internal string Summary(int cycleEdgesDropped, int lineageOnlyApps, int streamsAdded) =>
        $"writer apps: {Stats.HeadersWithoutUpstream} QVD headers left without upstream " +
        $"({Stats.SegmentedByProducerPass} more segmented by the producer pass first) - {Stats.WithoutCreator} without a " +
        $"CreatorDoc, {Stats.WithCreator} with one: {Stats.CreatorNotInQrs + Stats.CreatorNotAnApp} naming no app in the QRS " +
        $"app list ({Stats.CreatorNotAnApp} holding no app id), {Stats.CreatorAmbiguous} naming several" +
        $" | {DrawnApps.Count} writer apps drawn: {Stats.WritersScanned} scanned (qvd->app only), " +
        $"{Stats.WritersInScopeNotOpened} in scope but not opened, {Stats.WritersOutsideScope} outside the scope " +
        $"({lineageOnlyApps} emitted as lineage-only apps, {streamsAdded} streams added for them)" +
        $" | not drawn: {Stats.WritersExcluded} in an excluded stream ({Stats.HeadersExcluded} headers), " +
        $"{Stats.WritersCapped} over the cap of {Cap}{(Stats.WritersCapped > 0 ? " (REACHED)" : "")} " +
        $"({Stats.HeadersCapped} headers)" +
        $" | {Stats.QvdToAppEdges} qvd->app edges ({Stats.StoreAlreadyPlaced} headers left to the writer's own STORE, which " +
        $"the STORE pass placed), {Stats.AppToSourceEdges} app->source edges, {Stats.NewSourceNodes} new source nodes" +
        $" | entries not drawn: {Stats.EntriesNotExternal} inline/resident/unknown, {Stats.EntriesUnresolvedVariable} " +
        $"unresolved variable, {Stats.EntriesNotAFile} not a file, {Stats.EntriesSelf} the file itself, {Stats.EntriesDeadWithoutSchema} through a " +
        $"deleted connection without a schema, {Stats.KeyCollisions} key collisions" +
        $" | {cycleEdgesDropped} writer-app edges not drawn because they would close a cycle";

    /// <summary>
    /// Only a reached cap raises the summary to a warning, since that is the one case where writers
    /// are left out of the model for a reason other than configuration.
    /// </summary>
    internal bool SummaryIsWarning => Stats.WritersCapped > 0;
}
