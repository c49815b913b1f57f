/*
 * Runs the QVD header lineage pass. ReadQvdHeaderLineage opens one engine session and drives
 * RunQvdHeaderRounds, which requests headers in rounds and draws each header's lineage onto the
 * source lineage builder. Headers that carry lineage but gain no upstream are handed to the
 * optional producer-script pass and then to the writer-app hop. ReportQvdHeaderPass then writes
 * summary lines and fails the run if either pass recorded a failure. A single QlikQvdHeaderStats
 * object is shared by the rounds, the reader and the report, so its counters only make sense once
 * the whole pass has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    private async Task ReadQvdHeaderLineage(QlikSourceLineageBuilder sourceLineage,
        IReadOnlyCollection<QlikDataConnection> dataConnections, IReadOnlyCollection<QlikApp> scannedApps,
        IReadOnlyCollection<string> qrsAppIds, IReadOnlyCollection<string> excludedStreamAppIds,
        IReadOnlyDictionary<string, (DateTime Created, DateTime Modified)> appReloadTimes,
        QlikIncludeTextSource? includeText, QlikWriterAppHop? writers, CancellationToken ct)
    {
        // With header reading off, neither the producer pass nor the writer hop can run, because
        // both consume headers; the warnings tell the user that their flags had no effect.
        if (!_settings.ReadQvdHeaders)
        {
            if (_settings.ReadProducerScripts)
                await SummaryLine("producer scripts: readProducerScripts=true is ignored - it segments QVD headers, and readQvdHeaders is off", warning: true);
            if (_settings.DrawWriterApps)
                await SummaryLine("writer apps: drawWriterApps=true is ignored - it follows QVD headers, and readQvdHeaders is off", warning: true);
            return;
        }

        // A zero or negative MaxQvdHeaders falls back to DefaultMaxQvdHeaders: 0 gives the
        // default, and 500 gives 500.
        var cap = _settings.MaxQvdHeaders > 0 ? _settings.MaxQvdHeaders : DefaultMaxQvdHeaders;
        var stats = new QlikQvdHeaderStats();
        // OfType<string> drops apps whose Id is null, so only real ids take part in the CreatorDoc
        // matching.
        var scannedIds = scannedApps.Select(a => a.Id).OfType<string>().ToList();
        // The session is disposed only when the method returns, after reporting. The same session
        // also serves the producer pass's include-text reads through ProducerIncludeResolver.
        await using var session = new QlikQvdHeaderSession(HeaderSessionConnector, stats)
            { TextRetryDelayMs = _settings.EngineRetryDelayMs };
        var producers = CreateProducerPass(scannedIds, qrsAppIds, excludedStreamAppIds, appReloadTimes,
                ProducerIncludeResolver(includeText, session));
        // Transport, socket, IO and timeout errors, and any cancellation not requested through ct,
        // are turned into stats.Failure. A cancellation requested through ct still propagates. The
        // ??= keeps a more specific failure message that was already recorded.
        try
        {
            // Each round's headers are also added to the corpus when one exists. The close
            // delegate lets the round loop close the engine session before producer segmentation
            // starts.
            await RunQvdHeaderRounds(sourceLineage, dataConnections, scannedIds,
                async (requests, token) =>
                {
                    var headers = await session.ReadAsync(requests, token);
                    _corpus?.AddHeaders(headers);
                    return headers;
                }, () => session.CloseAsync(), cap, stats, producers, ct, writers);
        }
        catch (Exception ex) when (ex is QlikEngineTransportException or WebSocketException or IOException
            or TimeoutException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // The header pass could not run at all or lost its engine session; the failure is
            // reported below and fails the run.
            stats.Failure ??= "the engine session for the header pass could not be opened or was lost";
        }
        // Reporting runs even after a caught failure, and reporting is what throws, so the summary
        // lines are written before the run fails.
        await ReportQvdHeaderPass(stats, cap, producers);
    }

    /// <summary>
    /// Connects a fresh engine web socket client and exposes it only as two delegates: the client's
    /// request sender and a close routine that owns its disposal.
    /// </summary>
    private async Task<(Func<string, JToken, int, CancellationToken, Task<JToken>> Send, Func<Task> Close)>
        ConnectHeaderSession(CancellationToken ct)
    {
        var engine = new EngineWebSocketClient(_connectionOptions, "%3Ftransient%3D");
        try
        {
            await engine.ConnectAsync(ct);
            // Pending notifications are drained after connecting, before the send delegate is
            // handed to any caller.
            await engine.DrainNotificationsAsync(ct);
        }
        catch
        {
            // If connecting or draining fails, the client is disposed before the exception is
            // rethrown, so no half-open client escapes.
            engine.Dispose();
            throw;
        }
        return (engine.SendRequestAsync, async () =>
        {
            // Closing uses CancellationToken.None so that it still runs after the run's token is
            // cancelled. Socket, IO and cancellation errors raised while closing are ignored so
            // that disposal still happens.
            try { await engine.CloseAsync(CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
            // Dispose only after the close frame has been sent.
            engine.Dispose();
        });
    }

    /// <summary>
    /// This overload adapts a raw send delegate and a document handle to the round loop through
    /// QlikQvdHeaderReader.ReadAsync. Its close delegate does nothing, so producer segmentation
    /// leaves the caller's connection open.
    /// </summary>
    internal static Task<(int Rounds, bool Capped)> RunQvdHeaderRounds(QlikSourceLineageBuilder sourceLineage,
        IReadOnlyCollection<QlikDataConnection> dataConnections, IReadOnlyCollection<string> scannedIds,
        Func<string, JToken, int, CancellationToken, Task<JToken>> send, int handle, int cap,
        QlikQvdHeaderStats stats, QlikProducerScriptPass? producers, CancellationToken ct,
        QlikWriterAppHop? writers = null) =>
        RunQvdHeaderRounds(sourceLineage, dataConnections, scannedIds,
            (requests, token) => QlikQvdHeaderReader.ReadAsync(send, handle, requests, stats, token),
            () => Task.CompletedTask, cap, stats, producers, ct, writers);

    /// <summary>
    /// Rounds repeat until no new requests remain, the cap is hit, a pass fails, or
    /// MaxQvdHeaderRounds is reached. Later rounds can find new headers because earlier rounds drew
    /// lineage onto the builder.
    /// </summary>
    internal static async Task<(int Rounds, bool Capped)> RunQvdHeaderRounds(QlikSourceLineageBuilder sourceLineage,
        IReadOnlyCollection<QlikDataConnection> dataConnections, IReadOnlyCollection<string> scannedIds,
        Func<IReadOnlyList<QlikQvdHeaderRequest>, CancellationToken, Task<List<QlikQvdHeader>>> readRound,
        Func<Task> closeSession, int cap, QlikQvdHeaderStats stats, QlikProducerScriptPass? producers,
        CancellationToken ct, QlikWriterAppHop? writers = null)
    {
        // This set is shared across rounds so that QvdHeaderRequests can skip files already asked
        // for.
        var requested = new HashSet<string>(StringComparer.Ordinal);
        while (stats.Rounds < MaxQvdHeaderRounds)
        {
            var requests = sourceLineage.QvdHeaderRequests(dataConnections, requested, stats);
            // Example: with a cap of 100, stats.Requested at 90 and 15 new requests, remaining is
            // 10. The round is marked capped and only the first 10 requests are sent. A negative
            // remaining is clamped to 0, which leaves no requests and ends the loop.
            var remaining = cap - stats.Requested;
            if (requests.Count > remaining)
            {
                stats.Capped = true;
                requests = requests.Take(Math.Max(remaining, 0)).ToList();
            }
            if (requests.Count == 0) break;

            stats.Rounds++;
            var headers = await readRound(requests, ct);
            var withoutUpstream = new List<QlikQvdHeader>();
            foreach (var header in headers)
            {
                // Collects headers that list lineage entries but for which AddQvdHeaderLineage
                // returned false. Only these headers are passed on to the producer pass and the
                // writer hop.
                if (!sourceLineage.AddQvdHeaderLineage(header, dataConnections, stats) && header.Lineage.Count > 0)
                    withoutUpstream.Add(header);

                // A header counts as written by a scanned app when its CreatorDoc contains any
                // scanned app id, compared case-insensitively.
                if (string.IsNullOrWhiteSpace(header.CreatorDoc)) stats.WithoutCreator++;
                else if (scannedIds.Any(id => header.CreatorDoc!.Contains(id, StringComparison.OrdinalIgnoreCase)))
                    stats.CreatorInScope++;
            }
            // Segmentation only runs while the header pass has no failure. The header session is
            // closed first.
            if (producers != null && stats.Failure == null && withoutUpstream.Count > 0)
            {
                await closeSession();
                await producers.SegmentAsync(sourceLineage, withoutUpstream, dataConnections, ct);
            }
            // The writer hop runs only when neither pass has failed. It sees the same headers the
            // producer pass just segmented.
            if (writers != null && stats.Failure == null && producers?.Stats.Failure == null && withoutUpstream.Count > 0)
                writers.Draw(sourceLineage, withoutUpstream, dataConnections);

            // A capped round is the last one, although the truncated batch it read has already
            // been drawn.
            if (stats.Failure != null || stats.Capped) break;
            if (producers?.Stats.Failure != null) break;
        }
        return (stats.Rounds, stats.Capped);
    }

    internal async Task ReportQvdHeaderPass(QlikQvdHeaderStats stats, int cap, QlikProducerScriptPass? producers)
    {
        await SummaryLine(QvdHeaderSummary(stats, cap, producers != null),
            warning: QvdHeaderSummaryIsWarning(stats));
        if (producers != null)
        {
            await SummaryLine(producers.Summary(), warning: producers.SummaryIsWarning);
            var variableSummary = producers.VariableSummary();
            if (variableSummary != null) await SummaryLine(variableSummary);
        }
        // The header failure is checked first. If both passes failed, only the header pass's
        // message is thrown, while both failures still appear in the summary lines above.
        if (stats.Failure != null)
        {
            var message = $"Qlik: the QVD header pass stopped ({stats.Failure}). The run is failed rather than " +
                          "ingested without it: as a diff, it would delete the lineage the last header pass drew. " +
                          "Turn ReadQvdHeaders off to scan without it.";
            await IngestionLogWarning(message);
            throw new InvalidOperationException(message);
        }
        if (producers?.Stats.Failure != null)
        {
            var message = $"Qlik: the producer-script pass stopped ({producers.Stats.Failure}). The run is failed " +
                          "rather than ingested without it: as a diff, it would delete the lineage the last pass " +
                          "drew. Turn ReadProducerScripts off to scan without it.";
            await IngestionLogWarning(message);
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Builds the single-line header summary from the counters. The CreatorDoc count is shown only
    /// when a producer pass exists.
    /// </summary>
    internal static string QvdHeaderSummary(QlikQvdHeaderStats stats, int cap, bool withProducers)
    {
        // Each error code is listed with its count: a code 5 seen twice and a code 7 seen once
        // give "5 x2, 7 x1".
        var errors = stats.ScriptErrors.Count == 0 ? "none"
            : string.Join(", ", stats.ScriptErrors.Select(e => $"{e.Key} x{e.Value}"));
        return $"qvd headers: {stats.Requested} requested over {stats.Rounds} rounds and {stats.Reloads} session-app reloads " +
            $"(cap {cap}{(stats.Capped ? ", REACHED" : "")}), {stats.HeadersRead} read, {stats.WithLineage} with lineage " +
            $"({stats.HeadersWithoutStore} without a STORE entry), unreadable-file error codes: {errors} | " +
            $"{stats.LineageEntries} lineage entries, {stats.OwnEntries} the files' own -> " +
            $"{stats.Edges} qvd->source edges ({stats.DatabaseEntriesDrawn} database loads drawn), {stats.NewSourceNodes} new source nodes | " +
            $"not drawn: {stats.Unsegmentable} headers unsegmentable, {stats.SkippedNotExternal} inline/resident/unknown " +
            $"({stats.UnknownShapes.Values.Sum()} unknown, {stats.UnknownWithStatement} of them with a statement; top shapes: " +
            $"{stats.TopUnknownShapes(8)}), {stats.DeadConnectionEntries} through a connection that no longer exists " +
            $"({stats.DeadConnectionEntriesDrawn} " +
            $"drawn under no connection, {stats.DeadConnectionWithoutSchema} naming a table without a schema, " +
            $"{stats.DeadConnectionAmbiguous} ambiguous without a STORE boundary), " +
            $"{stats.SkippedUnresolvedVariable} unresolved variable, " +
            $"{stats.SkippedNotAFile} not a file, {stats.SkippedSelf} the file itself, {stats.SkippedKeyCollision} key " +
            $"collision | not requested: {stats.Unaddressable} under no folder connection, {stats.UnsafePath} unsafe " +
            $"path | {stats.CreatorInScope} written by a scanned app" +
            (withProducers ? $", {stats.WithoutCreator} without a CreatorDoc" : "") +
            $" | long statements and discriminators: {stats.LongTexts} read back whole in pieces (longest " +
            $"{stats.LongestText} characters), {stats.TextsLeftCut} left cut at {QlikQvdHeaderReader.CellCut}, " +
            $"{stats.PieceLoadErrors} piece loads failed" +
            (stats.Failure == null ? "" : " | STOPPED: " + stats.Failure);
    }

    // A whitelist on purpose: every condition not listed here is reported as fine.
    static bool QvdHeaderSummaryIsWarning(QlikQvdHeaderStats stats) =>
        stats.Failure != null
        || (stats.HeadersRead > 0 && stats.WithLineage == 0)
        || (stats.Requested > 0 && stats.HeadersRead == 0)
        || stats.Capped
        || stats.ScriptErrors.Count > 0
        || stats.TextsLeftCut > 0
        || stats.PieceLoadErrors > 0;

    /// <summary>
    /// An optional writer-script reader, set at construction and passed unchanged to the producer
    /// pass.
    /// </summary>
    internal Func<string, CancellationToken, Task<string>>? WriterSession { get; init; }

    /// <summary>
    /// Returns null when ReadProducerScripts is off, which disables segmentation in the round loop.
    /// </summary>
    internal QlikProducerScriptPass? CreateProducerPass(IReadOnlyCollection<string> scannedIds,
        IReadOnlyCollection<string> qrsAppIds, IReadOnlyCollection<string> excludedStreamAppIds,
        IReadOnlyDictionary<string, (DateTime Created, DateTime Modified)>? appReloadTimes = null,
        Func<IReadOnlyList<string>, QlikIncludeTextStats, CancellationToken, Task<List<(string, QlikIncludeStats)>>>? resolveIncludes = null)
    {
        if (!_settings.ReadProducerScripts) return null;
        // The pacing is at least MinWriterPacingMs: an AppDelayMs of 0 is raised to that minimum.
        // The corpus callback is passed only when a corpus exists.
        return new QlikProducerScriptPass(_settings.MaxProducerApps, Math.Max(_settings.AppDelayMs, MinWriterPacingMs),
            scannedIds, qrsAppIds, excludedStreamAppIds, WriterSession, appReloadTimes, resolveIncludes,
            _corpus == null ? null : new Action<string, string, string>(_corpus.AddWriterScript), _pinned);
    }

    internal QlikWriterAppHop? CreateWriterAppHop(JArray rawApps, IReadOnlyCollection<QlikApp> inScopeApps,
        IReadOnlyCollection<QlikApp> lineageReadApps)
    {
        // Both flags must be true; the hop follows headers, so it is off whenever headers are not
        // read.
        if (_settings is not { DrawWriterApps: true, ReadQvdHeaders: true }) return null;
        return new QlikWriterAppHop(_settings.MaxWriterApps,
            rawApps.Select(a => a["id"]?.ToString()).OfType<string>(),
            inScopeApps.Select(a => a.Id).OfType<string>(),
            lineageReadApps.Select(a => a.Id).OfType<string>(),
            ExcludedStreamAppIds(rawApps));
    }

    /// <summary>
    /// Turns the writer apps that the hop drew into app entities, and extends the emitted streams
    /// with the streams those apps live in.
    /// </summary>
    internal static (List<QlikApp>, List<QlikStream>) WriterAppEntities(QlikWriterAppHop? writers,
        IReadOnlyCollection<(string, string, string)> relations, JArray rawApps, JArray rawStreams,
        IReadOnlyCollection<QlikApp> apps, IReadOnlyCollection<QlikStream> emittedStreams)
    {
        // With nothing drawn, the result is an empty app list and a copy of the emitted streams.
        if (writers == null || writers.DrawnApps.Count == 0)
            return (new List<QlikApp>(), emittedStreams.ToList());

        var scannedIds = apps.Select(a => a.Id).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var relatedIds = relations.SelectMany(r => new[] { r.Item1, r.Item2 }).ToHashSet(StringComparer.Ordinal);
        var appRecords = ById(rawApps);
        var drawnApps = new List<QlikApp>();
        foreach (var id in writers.DrawnApps)
        {
            // A drawn app is emitted only if it was not already scanned, appears in at least one
            // relation, and has a raw QRS record. The scanned-id check ignores case, while the
            // relation check is ordinal.
            if (!scannedIds.Contains(id) && relatedIds.Contains(id) && appRecords.TryGetValue(id, out var record))
            {
                var app = AppFromQrs(record);
                // HasScript is set to true on each writer app emitted here.
                app.HasScript = true;
                drawnApps.Add(app);
            }
        }
        if (drawnApps.Count == 0)
            return (new List<QlikApp>(), emittedStreams.ToList());

        var emittedIds = emittedStreams.Select(s => s.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var streamRecords = ById(rawStreams);
        // Adds one stream per distinct stream id among the drawn apps that is not already emitted,
        // sorted by id. A stream without a raw record gets a placeholder with MinValue dates,
        // named after the first app's StreamName.
        var addedStreams = drawnApps
            .Where(a => !string.IsNullOrEmpty(a.StreamId) && !emittedIds.Contains(a.StreamId))
            .GroupBy(a => a.StreamId!, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => streamRecords.TryGetValue(g.Key, out var record)
                ? StreamFromQrs(record)
                : new QlikStream
                {
                    Id = g.Key, Name = g.First().StreamName,
                    CreatedDate = DateTime.MinValue, ModifiedDate = DateTime.MinValue
                });
        var streams = WithUnpublishedAppsStream(emittedStreams.Concat(addedStreams).ToList(), drawnApps);
        return (drawnApps, streams);
    }

    /// <summary>
    /// Indexes records by their "id" field. Records with a missing or empty id are skipped, and
    /// when ids repeat the first record wins.
    /// </summary>
    private static Dictionary<string, JToken> ById(JArray records)
    {
        var byId = new Dictionary<string, JToken>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            var id = record["id"]?.ToString();
            if (!string.IsNullOrEmpty(id)) byId.TryAdd(id, record);
        }
        return byId;
    }

    /// <summary>
    /// Include resolution requires all three settings to be on.
    /// </summary>
    internal bool IncludeTextEnabled =>
        _settings.ResolveIncludes && _settings.ReadQvdHeaders && _settings.EmitSourceLineage;

    /// <summary>
    /// Returns null when there is no include source. Otherwise each script is resolved with a null
    /// variable map, reading include text through the header session's ReadTextAsync.
    /// </summary>
    internal static Func<IReadOnlyList<string>, QlikIncludeTextStats, CancellationToken, Task<List<(string, QlikIncludeStats)>>>?
        ProducerIncludeResolver(QlikIncludeTextSource? includeText, QlikQvdHeaderSession session)
    {
        if (includeText == null) return null;
        return (scripts, stats, ct) => includeText.ResolveAsync(
            scripts.Select(s => (s, (IReadOnlyDictionary<string, string>?)null)).ToList(),
            session.ReadTextAsync, stats, true, ct);
    }

    /// <summary>
    /// An optional connector, set at construction, that the header session is built on.
    /// </summary>
    internal QlikQvdHeaderSession.Connector? HeaderSessionConnector { get; init; }
}
