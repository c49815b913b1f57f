using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Quality accounting for a QVD-headers pass: one count per distinct dead end, so the scan's own report
/// says what was ingested and what was skipped, and why.
/// </summary>
internal sealed class QlikQvdHeaderStats
{
    public int Requested { get; set; }
    public int Reloads { get; set; }
    public int HeadersRead { get; set; }
    public int WithLineage { get; set; }
    public int LineageEntries { get; set; }
    public int OwnEntries { get; set; }
    public int Edges { get; set; }
    public int NewSourceNodes { get; set; }
    public int Unaddressable { get; set; }
    public int UnsafePath { get; set; }
    public int HeadersWithoutStore { get; set; }
    public int Unsegmentable { get; set; }
    public int SkippedNotExternal { get; set; }
    public int SkippedUnresolvedVariable { get; set; }
    public int SkippedNotAFile { get; set; }
    public int SkippedSelf { get; set; }
    public int SkippedKeyCollision { get; set; }
    /// <summary>
    /// Own sources the scan could not learn from a FILE but did read from DATABASE entries: their source key is
    /// the recovered connection joined with the table, drawn only when that connection already
    /// exists as a node or appears as an own source elsewhere in the scanned estate.
    /// </summary>
    public int DatabaseEntriesDrawn { get; set; }
    /// <summary>
    /// Unknown lineage shapes that did carry a statement.
    /// </summary>
    public int UnknownWithStatement { get; set; }
    /// <summary>Lineage entries on QLAPI/OLEDB/ODBC/FOLDER connections.</summary>
    public int DeadConnectionEntries { get; set; }
    /// <summary>Dead-connection entries that resolved to exactly one source node and so drew an edge.</summary>
    public int DeadConnectionEntriesDrawn { get; set; }
    /// <summary>Dead-connection entries whose object carried no schema (DATABASE/TABLE/QUALIFIER) - nothing to name.</summary>
    public int DeadConnectionWithoutSchema { get; set; }
    /// <summary>Dead-connection entries whose schema named more than one source node - nothing is guessed.</summary>
    public int DeadConnectionAmbiguous { get; set; }

    public SortedDictionary<string, int> UnknownShapes { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<int, int> ScriptErrors { get; } = new();

    public void AddUnknownShape(string shape, bool hasStatement)
    {
        // A shape seen for the first time starts at 0 and then becomes 1.
        UnknownShapes[shape] = UnknownShapes.GetValueOrDefault(shape) + 1;
        if (hasStatement)
        {
            UnknownWithStatement++;
        }
    }

    public string TopUnknownShapes(int top)
    {
        if (UnknownShapes.Count == 0)
        {
            return "none";
        }

        // Equal counts are ordered by shape name, so the report is the same from run to run.
        return string.Join(", ", UnknownShapes
            .OrderByDescending(s => s.Value)
            .ThenBy(s => s.Key, StringComparer.Ordinal)
            .Take(top)
            .Select(s => $"{s.Key} x{s.Value}"));
    }
    public int LongTexts { get; set; }
    public int LongestText { get; set; }
    /// <summary>
    /// Texts that fill the <see cref="QlikQvdHeaderReader.CellCut"/> 255-character cell and were not rebuilt
    /// from pieces: they may be cut, so they count toward a partial result.
    /// </summary>
    public int TextsLeftCut { get; set; }

    /// <summary>
    /// Long-text piece loads the engine reported as erroring. A text whose split faulted may be truncated,
    /// so it counts toward the partial signal like a cell left at its 255-character cut.
    /// </summary>
    public int PieceLoadErrors { get; set; }
    /// <summary>
    /// Lineage entries of the scanned app that resolved to a source located in the scan: a file the Content
    /// Library knows, or a connection another scanned app defines.
    /// </summary>
    public int CreatorInScope { get; set; }
    /// <summary>
    /// Lineage entries that produced no edge on the own-create side because their creator doc is not in the
    /// resolver map.
    /// </summary>
    public int WithoutCreator { get; set; }
    public int Rounds { get; set; }
    public bool Capped { get; set; }
    public string? Failure { get; set; }
    public bool FailureIsTransient { get; set; }
}

/// <summary>
/// Qlik's per-file lineage and CreatorDoc, read in bounded batches. A `LOAD ... FROM &lt;qvd&gt;` reads only a
/// file's schema header, so the headers come back in one engine round trip per batch of 50 instead of one per file.
/// </summary>
internal static class QlikQvdHeaderReader
{
    internal const int BatchSize = 50;
    private const int PageRows = 1000;
    private const string LineageTable = "TorlatroQvdLineage";
    private const string HeaderTable = "TorlatroQvdHeader";
    private const string StatementTable = "TorlatroQvdStatement";
    private const string ErrorTable = "TorlatroQvdError";
    private const string PieceTable = "TorlatroQvdPiece";

    /// <summary>
    /// A script cell holds 255 characters at maximum. Long texts are rebuilt from 120-character pieces, one per row.
    /// </summary>
    internal const int CellCut = 255;
    internal const int TextPiece = 120;
    /// <summary>
    /// Only a text that can carry a cut gets re-read from pieces.
    /// </summary>
    internal const int PiecesFrom = 200;

    internal const string SessionAppPath = "%3Ftransient%3D";

    internal static bool IsScriptSafe(string? libPath)
    {
        if (!IsScriptSafePath(libPath))
        {
            return false;
        }
        // The .qvd suffix is compared ignoring case, so ".QVD" passes.
        return libPath!.EndsWith(".qvd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path guards without the .qvd check. <see cref="IsScriptSafe"/> adds the .qvd part.
    /// </summary>
    internal static bool IsScriptSafePath(string? libPath)
    {
        if (!libPath!.StartsWith("lib://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // `]` closes the bracketed path, `[` opens one, a line break or control character splits the line, `;` ends
        // the statement, `*` and `?` are wildcards and `$(` expands a variable.
        return libPath.IndexOfAny(new[] { ']', '[', '\r', '\n', ';', '*', '?' }) < 0
            && !libPath.Any(char.IsControl)
            && !libPath.Contains("$(", StringComparison.Ordinal);
    }

    internal static string BuildScript(IReadOnlyList<QlikQvdHeaderRequest> batch)
    {
        var script = new StringBuilder();
        // ErrorMode=0 lets the reload go on past a missing or unreadable file; the error code is captured after each load.
        script.AppendLine("SET ErrorMode=0;");
        // The empty inline tables give every Concatenate a target and fix the column order, even
        // when no file in the batch loads.
        script.AppendLine("TorlatroQvdLineage: LOAD * INLINE [qvd_id, seq, Discriminator];");
        script.AppendLine("TorlatroQvdStatement: LOAD * INLINE [qvd_sid, sseq, Statement];");
        script.AppendLine("TorlatroQvdHeader: LOAD * INLINE [qvd_hid, CreatorDoc];");
        script.AppendLine("TorlatroQvdError: LOAD * INLINE [qvd_eid, code];");
        script.AppendLine("TorlatroQvdPiece: LOAD * INLINE [piece_id, piece_seq, piece_kind, piece_len, piece_no, piece_text];");
        for (var i = 0; i < batch.Count; i++)
        {
            var path = batch[i].LibPath;
            if (path is null || !IsScriptSafePath(path))
            {
                // A skipped path adds no rows, so that file gets no header. Later files still use
                // their own index i, so the ids keep matching their positions in the batch.
                continue;
            }
            // SET ErrorMode=0 surfaces a missing/corrupt file as a ScriptError on the row instead of aborting the reload.
            script.AppendLine($"Concatenate({LineageTable}) LOAD {i} AS qvd_id, RecNo() AS seq, Discriminator FROM [{path}] (XmlSimple, table is [QvdTableHeader/Lineage/LineageInfo]);");
            // ScriptError is reset by every load, so the code is captured right after each load and attributed to
            // this file's id.
            script.AppendLine("LET vTorlatroQvdError = Alt(Num(ScriptError), 0);");
            // The code column is read back as column 1 and the id as column 0. Changing this
            // layout breaks the parsing in ReadAsync.
            script.AppendLine($"Concatenate({ErrorTable}) LOAD {i} AS qvd_eid, $(vTorlatroQvdError) AS code AUTOGENERATE 1;");
            script.AppendLine($"Concatenate({StatementTable}) LOAD {i} AS qvd_sid, RecNo() AS sseq, Statement FROM [{path}] (XmlSimple, table is [QvdTableHeader/Lineage/LineageInfo]);");
            script.AppendLine("LET vTorlatroQvdError = Alt(Num(ScriptError), 0);");
            script.AppendLine($"Concatenate({ErrorTable}) LOAD {i} AS qvd_eid, $(vTorlatroQvdError) AS code AUTOGENERATE 1;");
            // CreatorDoc comes from the header itself, not from its lineage table.
            script.AppendLine($"Concatenate({HeaderTable}) LOAD {i} AS qvd_hid, CreatorDoc FROM [{path}] (XmlSimple, table is [QvdTableHeader]);");
        }

        // Long texts are split into pieces so the cell cut can be undone; the piece loads' own errors are recorded
        // under id -1.
        script.AppendLine(PiecesScript(PieceTable, "qvd_id AS piece_id, seq AS piece_seq, 'D' AS piece_kind", "Discriminator", LineageTable, "piece"));
        // These rows use id -1, which TryId rejects. This keeps piece-load errors out of the
        // per-file ScriptErrors counts.
        script.AppendLine("LET vTorlatroQvdError = Alt(Num(ScriptError), 0);");
        script.AppendLine("Concatenate(TorlatroQvdError) LOAD -1 AS qvd_eid, $(vTorlatroQvdError) AS code AUTOGENERATE 1;");
        script.AppendLine(PiecesScript(PieceTable, "qvd_sid AS piece_id, sseq AS piece_seq, 'S' AS piece_kind", "Statement", StatementTable, "piece"));
        script.AppendLine("LET vTorlatroQvdError = Alt(Num(ScriptError), 0);");
        script.AppendLine("Concatenate(TorlatroQvdError) LOAD -1 AS qvd_eid, $(vTorlatroQvdError) AS code AUTOGENERATE 1;");
        return script.ToString();
    }

    /// <summary>
    /// One row per <see cref="TextPiece"/>-character piece of every text at least <see cref="PiecesFrom"/> characters
    /// long, numbered by IterNo and carrying the text's full length for the check on reassembly.
    /// </summary>
    internal static string PiecesScript(string into, string keys, string field, string from, string prefix) =>
        $"Concatenate({into}) LOAD {keys}, Len({field}) AS {prefix}_len, IterNo() AS {prefix}_no, "
        + $"Mid({field}, (IterNo() - 1) * {TextPiece} + 1, {TextPiece}) AS {prefix}_text RESIDENT {from} "
        + $"WHILE Len({field}) >= {PiecesFrom} AND IterNo() <= Ceil(Len({field}) / {TextPiece});";

    /// <summary>
    /// One text per key from its rows, split first by Qlik: the row's declared length, then each 120-
    /// character piece in order. A text the pieces cannot account for is left out and counted as incomplete.
    /// <paramref name="lengthColumn"/> is the column after the key and the sequence,
    /// <paramref name="lengthColumn"/>+1 the piece number.
    /// </summary>
    internal static Dictionary<TKey, string> Reassemble<TKey>(
        IEnumerable<List<JToken>> rows, Func<List<JToken>, TKey?> keyOf, int lengthColumn, out int incomplete)
        where TKey : struct
    {
        var fragments = new Dictionary<TKey, (int Length, SortedDictionary<int, string> Pieces)>();
        foreach (var row in rows)
        {
            // The length, the piece number and the piece text must all be present.
            if (row.Count < lengthColumn + 3)
            {
                continue;
            }
            var key = keyOf(row);
            if (key is null)
            {
                continue;
            }
            if (!fragments.TryGetValue(key.Value, out var fragment))
            {
                // The length is cast from a double, so a missing length column reads as -1, and no
                // joined text can match that.
                fragment = ((int)Number(row, lengthColumn), new SortedDictionary<int, string>());
                fragments[key.Value] = fragment;
            }
            // A repeated piece number overwrites the earlier text. The declared length is taken
            // only from the first row seen for a key.
            fragment.Pieces[(int)Number(row, lengthColumn + 1)] = row[lengthColumn + 2]["qText"]?.ToString() ?? "";
        }
        incomplete = 0;
        var texts = new Dictionary<TKey, string>();
        foreach (var (key, (length, pieces)) in fragments)
        {
            var text = string.Concat(pieces.Values);
            // A text is kept only when its pieces are numbered 1 to n without a gap and their
            // joined length equals the declared length. For example, a 300-character text needs
            // pieces 1, 2 and 3 (120 + 120 + 60); a missing piece 2 leaves keys {1, 3}, where
            // Last() is 3 but Count is 2, so it counts as incomplete.
            if (pieces.Keys.First() == 1 && pieces.Keys.Last() == pieces.Count && text.Length == length)
            {
                texts[key] = text;
            }
            else
            {
                incomplete++;
            }
        }
        return texts;
    }

    /// <summary>
    /// The trailing run of STORE entries is the file's own store. Its own sources are the entries right before
    /// that run, back to the previous STORE.
    /// </summary>
    internal static List<QlikQvdLineageEntry> OwnSources(IReadOnlyList<QlikQvdLineageEntry> lineage)
    {
        // Walks back over the trailing STOREs first. For [A, B, STORE x, C, D, STORE y, STORE z],
        // first stops at 5 and own at 3, so the own sources are C and D.
        var first = lineage.Count;
        while (first > 0 && IsStore(lineage[first - 1].Discriminator))
        {
            first--;
        }
        var own = first;
        // With no earlier STORE, own reaches 0 and every entry before the trailing run counts as
        // an own source. With no trailing STORE, first stays at Count.
        while (own > 0 && !IsStore(lineage[own - 1].Discriminator))
        {
            own--;
        }
        return lineage.Skip(own).Take(first - own).ToList();
    }

    /// <summary>
    /// A discriminator names a STORE when, after leading white space and `{`, it starts with the whole word STORE.
    /// </summary>
    internal static bool IsStore(string? discriminator)
    {
        var text = discriminator?.TrimStart().TrimStart('{').TrimStart();
        return text is not null
            && text.StartsWith("STORE", StringComparison.OrdinalIgnoreCase)
            && (text.Length == 5 || (!char.IsLetterOrDigit(text[5]) && text[5] != '_'));
    }

    /// <summary>
    /// Creates the session app that hosts the script reads. The instance answers with qReturn.qHandle;
    /// a missing handle or -1 is no handle.
    /// </summary>
    internal static async Task<int?> CreateSessionAppAsync(
        Func<string, JToken?, int, CancellationToken, Task<JToken>> send, QlikQvdHeaderStats stats, CancellationToken ct)
    {
        try
        {
            var created = await send("CreateSessionApp", null, -1, ct);
            // A missing handle and an explicit -1 are treated the same, and both record a failure.
            var handle = created.SelectToken("qReturn.qHandle")?.Value<int?>() ?? -1;
            if (handle != -1)
            {
                return handle;
            }
            stats.Failure = "CreateSessionApp returned no handle";
        }
        catch (QlikEngineRequestException refused)
        {
            // The error code is the reason the engine refused.
            stats.Failure = $"CreateSessionApp refused (error code {refused.Code?.ToString(CultureInfo.InvariantCulture) ?? "none"})";
        }
        catch (QlikEngineTransportException)
        {
            // A dropped session is worth a retry.
            stats.Failure = "CreateSessionApp: the engine session failed";
            // Only a transport failure is marked transient. A refusal or a missing handle leaves
            // FailureIsTransient false.
            stats.FailureIsTransient = true;
        }
        return null;
    }

    /// <summary>
    /// Reads every file's lineage, statements and header in batches of <see cref="BatchSize"/>, one SetScript and
    /// DoReload per batch. A failure stops the read and leaves its reason in the stats; the headers read so far
    /// are returned.
    /// </summary>
    internal static async Task<List<QlikQvdHeader>> ReadAsync(
        Func<string, JToken?, int, CancellationToken, Task<JToken>> send, int handle,
        IReadOnlyList<QlikQvdHeaderRequest> requests, QlikQvdHeaderStats stats, CancellationToken ct)
    {
        var headers = new List<QlikQvdHeader>();
        var method = "SetScript";
        try
        {
            foreach (var batch in requests.Chunk(BatchSize))
            {
                // Every request in the batch is counted, including those whose paths were skipped
                // as unsafe.
                stats.Requested += batch.Length;
                method = "SetScript";
                await send("SetScript", new JObject { ["qScript"] = BuildScript(batch) }, handle, ct);
                method = "DoReload";
                // qPartial false makes the reload replace the previous batch's tables in the
                // session app, so earlier ids do not carry over.
                var reload = await send("DoReload", new JObject { ["qMode"] = 0, ["qPartial"] = false, ["qDebug"] = false }, handle, ct);
                stats.Reloads++;
                // A reload that failed answers false, and reading tables out of the session afterwards would report
                // an empty result as found.
                if (reload["qReturn"]?.Value<bool?>() == false)
                {
                    stats.Failure = $"{method} returned false";
                    // Headers from earlier batches are returned. Nothing from this batch is added.
                    return headers;
                }
                method = "GetTableData";
                var byId = new Dictionary<int, QlikQvdHeader>();
                foreach (var row in await ReadTable(send, handle, HeaderTable, ct))
                {
                    if (TryId(row, batch.Length, out var id))
                    {
                        var header = Header(byId, id, batch);
                        // The first non-null CreatorDoc read for a file is kept.
                        header.CreatorDoc ??= Text(row, 1);
                    }
                }
                // Id -1 carries the piece loads' own error codes.
                foreach (var row in await ReadTable(send, handle, ErrorTable, ct))
                {
                    var code = (int)Number(row, 1);
                    // Valid file rows with a non-zero code are tallied by code. Rows with negative
                    // ids count as piece-load errors. A zero code records nothing.
                    if (TryId(row, batch.Length, out _) && code != 0)
                    {
                        stats.ScriptErrors[code] = stats.ScriptErrors.GetValueOrDefault(code) + 1;
                    }
                    else if (row.Count > 1 && Number(row, 0) < 0 && code != 0)
                    {
                        stats.PieceLoadErrors++;
                    }
                }
                // A text the pieces account for completely replaces its 255-character cell; otherwise the cell is
                // kept and counts as left cut when it fills the cell.
                var pieces = Reassemble<(int Id, int Seq, string Kind)>(
                    await ReadTable(send, handle, PieceTable, ct), row => row.Count > 2 && TryId(row, batch.Length, out var id)
                        ? (id, (int)Number(row, 1), row[2]["qText"]?.ToString() ?? "")
                        : null, 3, out _);
                // Only texts that were fully rebuilt are counted. Incomplete reassemblies are
                // discarded here.
                stats.LongTexts += pieces.Count;
                // The running maximum is appended so that an empty batch leaves LongestText
                // unchanged across batches.
                stats.LongestText = pieces.Values.Select(text => text.Length).Append(stats.LongestText).Max();
                var statements = new Dictionary<(int File, int Seq), string>();
                foreach (var row in await ReadTable(send, handle, StatementTable, ct))
                {
                    if (TryId(row, batch.Length, out var id))
                    {
                        var seq = (int)Number(row, 1);
                        statements[(id, seq)] = Resolve(id, seq, "S", Text(row, 2), pieces, stats);
                    }
                }
                // Rows shorter than three columns are dropped before sorting. Sorting by id, then
                // by RecNo sequence, puts each file's lineage back in header order, whatever order
                // the engine returns the rows in.
                foreach (var row in (await ReadTable(send, handle, LineageTable, ct)).Where(r => r.Count >= 3)
                             .OrderBy(r => Number(r, 0)).ThenBy(r => Number(r, 1)))
                {
                    if (TryId(row, batch.Length, out var id))
                    {
                        var seq = (int)Number(row, 1);
                        // The statement is matched by the same (file, sequence) pair, so a lineage
                        // entry without a statement row gets null.
                        Header(byId, id, batch).Lineage.Add(
                            new QlikQvdLineageEntry(Resolve(id, seq, "D", Text(row, 2), pieces, stats), statements.GetValueOrDefault((id, seq))));
                    }
                }
                headers.AddRange(byId.Values);
            }
        }
        catch (QlikEngineRequestException refused)
        {
            // A mid-scan refusal surfaces as a precise reason, not a raw exception.
            stats.Failure = $"{method} refused (error code {refused.Code?.ToString(CultureInfo.InvariantCulture) ?? "none"})";
        }
        catch (QlikEngineTransportException)
        {
            // Session drop: the headers read so far are still returned.
            stats.Failure = $"{method}: the engine session failed";
            stats.FailureIsTransient = true;
        }
        return headers;
    }

    internal static async Task<List<List<JToken>>> ReadTable(
        Func<string, JToken?, int, CancellationToken, Task<JToken>> send, int handle, string table, CancellationToken ct)
    {
        var rows = new List<List<JToken>>();
        var offset = 0;
        while (true)
        {
            var page = await send("GetTableData", new JObject
            {
                ["qOffset"] = offset,
                ["qRows"] = PageRows,
                ["qSyntheticMode"] = false,
                ["qTableName"] = table,
            }, handle, ct);
            // A missing qData or qValue is read as no rows, not as an error.
            var data = page["qData"] as JArray ?? new JArray();
            rows.AddRange(data.Select(r => (r["qValue"] as JArray ?? new JArray()).ToList()));
            // A short page ends the read. A table whose row count is an exact multiple of 1000
            // costs one more request, which returns an empty page.
            if (data.Count < PageRows)
            {
                break;
            }
            offset += PageRows;
        }
        return rows;
    }

    private static QlikQvdHeader Header(Dictionary<int, QlikQvdHeader> byId, int id, IReadOnlyList<QlikQvdHeaderRequest> batch) =>
        byId.TryGetValue(id, out var header) ? header : byId[id] = new QlikQvdHeader { SourceKey = batch[id].SourceKey };

    /// <summary>
    /// The file index in a staging row's first column: a whole number within the batch. The -1 rows of the piece
    /// loads belong to no file.
    /// </summary>
    internal static bool TryId(List<JToken> row, int batchLength, out int id)
    {
        var declared = Number(row, 0);
        // The id == declared test rejects fractional ids, such as 2.5, which the cast would turn
        // into 2.
        id = (int)declared;
        return row.Count > 0 && declared >= 0 && declared < batchLength && id == declared;
    }

    internal static double Number(List<JToken> row, int column)
    {
        if (column >= row.Count)
        {
            // Using -1 for a missing column puts the row outside every batch id. It also makes
            // TryId fail on an empty row.
            return -1;
        }
        var cell = row[column];
        // The text is parsed only when the cell is not flagged numeric or has no qNumber. An
        // unparsable text also gives -1.
        if (cell["qIsNumeric"]?.Value<bool?>() == true && cell["qNumber"]?.Value<double?>() is { } number)
        {
            return number;
        }
        // A cell without a number falls back to its text.
        return double.TryParse(cell["qText"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : -1;
    }

    internal static string? Text(List<JToken> row, int column)
    {
        var text = column < row.Count ? row[column]["qText"]?.ToString() : null;
        // A blank or white-space text becomes null, so it is treated like an absent cell.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static string? Resolve(
        int id, int seq, string kind, string? cut, Dictionary<(int, int, string), string> pieces, QlikQvdHeaderStats stats)
    {
        if (pieces.TryGetValue((id, seq, kind), out var rebuilt))
        {
            // A rebuilt text always takes precedence over the cell, and a blank rebuilt text
            // becomes null.
            return string.IsNullOrWhiteSpace(rebuilt) ? null : rebuilt;
        }
        // Only a cell that fills all 255 characters can hide a cut. A null cut never counts.
        if (cut?.Length >= CellCut)
        {
            stats.TextsLeftCut++;
        }
        return cut;
    }
}
