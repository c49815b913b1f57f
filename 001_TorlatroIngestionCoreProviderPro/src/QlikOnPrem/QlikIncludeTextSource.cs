using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Reads go in rounds, because a nested lib path can only answer a path handed to us the
/// round before: each round resolves against what is known, collects what became reachable
/// and has not been read, reads it and tries again. A round that names nothing new is a
/// fixpoint. No file is sent twice.
/// </summary>
internal sealed class QlikIncludeTextSource
{
    /// <summary>
    /// Bounds _sent, which is never cleared, so this limits the total over every call on this
    /// instance; files past it are recorded as "file cap".
    /// </summary>
    internal const int MaxFilesPerRun = 100;
    /// <summary>
    /// An include chain deeper than these rounds leaves its remaining files unread, and Final then
    /// records them as "round cap".
    /// </summary>
    internal const int MaxRounds = 4;

    private readonly IReadOnlyCollection<QlikDataConnection> _connections;
    /// <summary>
    /// Keyed by lib address and holding either text or an unusable marker, so a file that has been
    /// settled is never queued again.
    /// </summary>
    private readonly Dictionary<string, QlikIncludeTextFile> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the untrimmed path as the resolver gives it, with the value computed from the
    /// trimmed path.
    /// </summary>
    private readonly Dictionary<string, (string? Path, string? Reason)> _addresses = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set after a non-transient refusal on the first read; later rounds mark their pending files
    /// refused without calling the callback.
    /// </summary>
    private bool _unavailable;
    /// <summary>
    /// Becomes true once any read returns text, which separates a session that was lost from one
    /// that never worked.
    /// </summary>
    private bool _anyRead;
    private readonly int _retries;
    private readonly int _retryDelayMs;
    private readonly IReadOnlyDictionary<string, string>? _pinned;

    public QlikIncludeTextSource(IReadOnlyCollection<QlikDataConnection> dataConnections,
        int retries = 0, int retryDelayMs = 0,
        IReadOnlyDictionary<string, string>? pinned = null)
    {
        _pinned = pinned;
        _connections = dataConnections;
        // At most one retry, so two attempts in all; for example, retries 5 becomes 1 and -2
        // becomes 0.
        _retries = Math.Clamp(retries, 0, 1);
        _retryDelayMs = Math.Max(retryDelayMs, 0);
    }

    /// <summary>Files handed to the read callback so far — at most one per path.</summary>
    public int SentToEngine => _sent.Count;

    public async Task<List<(string Text, QlikIncludeStats Stats)>?> ResolveAsync(
        IReadOnlyList<(string Text, IReadOnlyDictionary<string, string>? Known)> scripts,
        Func<IReadOnlyList<string>, CancellationToken, Task<QlikIncludeTextBatch>> read,
        QlikIncludeTextStats stats,
        bool keepUnread,
        CancellationToken ct)
    {
        // Addresses sent during this call, so Final can tell them apart from ones sent by an
        // earlier call.
        var freshThisCall = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var round = 0; round < MaxRounds; round++)
        {
            var pending = new List<string>();
            var pendingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps first-seen order and drops repeats, since several scripts or includes can name
            // the same file.
            Action<string> sawUnread = file =>
            {
                if (pendingSet.Add(file))
                    pending.Add(file);
            };

            // This pass's resolver output is discarded, because it only feeds sawUnread through
            // Lookup.
            foreach (var (text, known) in scripts)
                await QlikScriptIncludeResolver.ResolveAsync(text,
                    (path, _) => Task.FromResult(Lookup(path, known, sawUnread)),
                    keepUnread, ct, _pinned);

            // No unread address was named, so another round could not change anything.
            if (pending.Count == 0)
                break;
            if (_unavailable)
            {
                foreach (var file in pending)
                    _files[file] = QlikIncludeTextFile.Unusable("read refused by the engine");
                // The refused markers now sit in _files, so the next round cannot queue these
                // files again.
                continue;
            }

            // For example, with 95 sent and 8 pending, headroom is 5: the first 5 are sent and the
            // last 3 become "file cap".
            var headroom = Math.Max(MaxFilesPerRun - _sent.Count, 0);
            foreach (var file in pending.Skip(headroom))
                _files[file] = QlikIncludeTextFile.Unusable("file cap");

            var send = pending.Take(headroom).ToList();
            if (send.Count != 0)
            {
                // Addresses are marked sent before reading, so even a failed batch is never
                // requested again.
                _sent.UnionWith(send);
                freshThisCall.UnionWith(send);
                var batch = await ReadWithRetry(read, send, stats, ct);
                if (batch.Failure is not null)
                {
                    // A transient failure, or a session that had already answered and is
                    // gone now: the pass cannot be finished.
                    if (batch.Transient || _anyRead)
                    {
                        stats.Failure = batch.Failure;
                        return null;
                    }
                    // A session that said no from the first call is not used again: every
                    // later read would get the same reply.
                    stats.SessionUnavailable++;
                    foreach (var file in send)
                        _files[file] = QlikIncludeTextFile.Unusable("read refused by the engine");
                    _unavailable = true;
                    continue;
                }
                foreach (var file in send)
                {
                    // A file the batch did not return is recorded so that it will not be requested
                    // again.
                    var read1 = batch.Files.GetValueOrDefault(file) ?? QlikIncludeTextFile.Unusable("incomplete read");
                    _files[file] = read1;
                    _anyRead |= read1.Text is not null;
                }
            }
        }

        // The second pass uses Final, so it reads only the caches and returns one result per
        // script, in input order.
        var results = new List<(string Text, QlikIncludeStats Stats)>();
        foreach (var (text, known) in scripts)
            results.Add(await QlikScriptIncludeResolver.ResolveAsync(text,
                (path, _) => Task.FromResult(Final(path, known, stats, freshThisCall)),
                keepUnread, ct, _pinned));

        return results;
    }

    private async Task<QlikIncludeTextBatch> ReadWithRetry(
        Func<IReadOnlyList<string>, CancellationToken, Task<QlikIncludeTextBatch>> read,
        IReadOnlyList<string> send, QlikIncludeTextStats stats, CancellationToken ct)
    {
        // The loop leaves only through return, after at most _retries + 1 attempts.
        for (var attempt = 0; ; attempt++)
        {
            QlikIncludeTextBatch batch;
            // Transport errors, and cancellations not caused by ct, become a transient failed
            // batch; cancellation through ct propagates.
            try
            {
                batch = await read(send, ct);
            }
            catch (Exception ex) when (ex is QlikEngineTransportException
                or System.Net.WebSockets.WebSocketException
                or System.IO.IOException
                or TimeoutException
                || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                batch = QlikIncludeTextBatch.Failed(
                    "the session app for include text reads could not be opened or was lost",
                    transient: true);
            }

            // Counters from every attempt are added, including attempts that failed.
            stats.Reloads += batch.Reloads;
            stats.AnsiRereads += batch.AnsiRereads;
            stats.Retried += batch.Retried;
            stats.LongLines += batch.LongLines;
            stats.LinesLeftCut += batch.LinesLeftCut;

            // Returns on success, on a non-transient failure, or when the retries are used up.
            if (batch.Failure is null || !batch.Transient || attempt >= _retries)
                return batch;

            stats.SessionRetries++;
            if (_retryDelayMs > 0)
                await Task.Delay(_retryDelayMs, ct);
        }
    }

    /// <summary>Where a path of this source is read from, derived once.</summary>
    internal (string? Path, string? Reason) Address(string path)
        => _addresses.TryGetValue(path, out var cached) ? cached : _addresses[path] = Place(path.Trim());

    private (string? Path, string? Reason) Place(string path)
    {
        string connection, sub;
        if (path.StartsWith("lib://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = path[6..];
            var cut = rest.IndexOfAny(new[] { '/', '\\' });
            if (cut <= 0) return (null, "unsafe path");
            var name = rest[..cut];
            var hit = _connections.FirstOrDefault(c => IsFolder(c)
                && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hit?.Name is null) return (null, "no folder connection");
            connection = hit.Name;
            sub = rest[(cut + 1)..];
        }
        else if (IsRooted(path))
        {
            // Rooted paths with "." or ".." segments are refused before any placement is tried.
            if (HasDotSegment(path)) return (null, "unsafe path");
            // Maps the rooted path onto a folder connection, giving the connection name and the
            // remaining sub path.
            var place = QlikSourceLineageBuilder.PlaceUnderFolderConnection(path, _connections);
            if (place is null) return (null, "no folder connection");
            (connection, sub) = place.Value;
        }
        else
        {
            return (null, "relative path");
        }

        // Empty and "." segments are dropped; any ".." or a colon inside a segment rejects the
        // path.
        var parts = sub.Split(['/', '\\']).Where(s => s.Length > 0 && s != ".").ToList();
        if (parts.Count == 0 || parts.Contains("..") || parts.Any(s => s.Contains(':')))
            return (null, "unsafe path");

        var file = "lib://" + connection + "/" + string.Join('/', parts);
        return QlikQvdHeaderReader.IsScriptSafePath(file)
            ? (file, null)
            : (null, "unsafe path");
    }

    /// <summary>During the rounds: hand back what is already known, remember the rest.</summary>
    private QlikIncludeFetch Lookup(string path, IReadOnlyDictionary<string, string>? known, Action<string> unread)
    {
        // Texts supplied by the caller take precedence, and the path is not addressed.
        if (known is not null && known.TryGetValue(path, out var knownText))
            return QlikIncludeFetch.Known(knownText);

        var (file, _) = Address(path);
        if (file is null) return QlikIncludeFetch.NotRead;
        // A cached unusable file answers NotRead without being queued, which lets the rounds reach
        // a fixpoint.
        if (_files.TryGetValue(file, out var got))
            return got.Text is null ? QlikIncludeFetch.NotRead : QlikIncludeFetch.Text(got.Text);

        unread(file);
        return QlikIncludeFetch.NotRead;
    }

    /// <summary>The answer the placement is left with after the last round.</summary>
    private QlikIncludeFetch Final(
        string path, IReadOnlyDictionary<string, string>? known, QlikIncludeTextStats stats,
        IReadOnlySet<string> freshThisCall)
    {
        if (known is not null && known.TryGetValue(path, out var knownText))
            return QlikIncludeFetch.Known(knownText);

        // The reason is non-null whenever file is null, because every failing branch of Place
        // returns both.
        var (file, reason) = Address(path);
        if (file is null)
        {
            // Unaddressable paths are counted under a "path " key with the reason Place gave.
            stats.Count("path " + path, QlikIncludeTextFile.Unusable(reason!), fromCache: false);
            return QlikIncludeFetch.NotRead;
        }

        if (!_files.TryGetValue(file, out var got))
            _files[file] = got = QlikIncludeTextFile.Unusable("round cap");

        // A file sent in an earlier call counts as retried.
        stats.Count("lib " + file, got, fromCache: _sent.Contains(file) && !freshThisCall.Contains(file));
        return got.Text is null ? QlikIncludeFetch.NotRead : QlikIncludeFetch.Text(got.Text);
    }

    /// <summary>
    /// Only named connections of type "folder" can host lib addresses.
    /// </summary>
    private static bool IsFolder(QlikDataConnection connection)
        => !string.IsNullOrEmpty(connection.Name)
        && string.Equals(connection.ConnectionType, "folder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts UNC paths, paths starting with a slash or backslash, and drive paths such as "C:\".
    /// </summary>
    private static bool IsRooted(string path)
        => path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
        || path.StartsWith('/') || path.StartsWith('\\')
        || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path[2] == '/' || path[2] == '\\'));

    private static bool HasDotSegment(string path)
        => path.Split(['/', '\\']).Any(s => s is "." or "..");
}
