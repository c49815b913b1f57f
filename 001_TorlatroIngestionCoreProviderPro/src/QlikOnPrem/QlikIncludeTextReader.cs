/*
 * Reads the text of loadscript files through an engine session app by writing a generated load
 * script, reloading it and paging the resulting tables back. ReadAsync drives a Reader, which
 * splits paths into batches and runs SetScript then DoReload for each batch. Ranges then locates
 * each file's rows in the text table, and Assemble rebuilds the file's text, taking over-long
 * lines from the piece table. Each path is read as UTF-8, read again as ANSI when replacement
 * characters appear, and read once more if it was refused or came back incomplete. All counters
 * and any failure land on one shared QlikIncludeTextBatch, whose Files are filled only after every
 * read finishes without an engine exception.
 */
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>Reads whole loadscript files off a session app.</summary>
/// <remarks>
/// Each batch of files is loaded into a table on the session app, one row per line, and read
/// back with GetTableData. Every line carries a leading mark so an empty or cut row is noticed.
/// Lines the engine cuts at 255 characters are read back whole in pieces.
/// </remarks>
internal static class QlikIncludeTextReader
{
    /// <summary>
    /// Paths per reload; ReadAll takes at most this many from the front of its queue each round.
    /// </summary>
    internal const int BatchSize = 50;
    /// <summary>
    /// BuildScript loads one row more than this per file, so a file longer than the cap is seen as
    /// over it rather than silently truncated.
    /// </summary>
    internal const int MaxRowsPerFile = 20_000;
    /// <summary>
    /// Rows read back per reload; because it is larger than MaxRowsPerFile, the first file in a
    /// batch that passes the other checks always fits.
    /// </summary>
    internal const int MaxRowsPerReload = 100_000;
    /// <summary>
    /// GetTableData page size used by Rows.
    /// </summary>
    private const int PageRows = 1_000;
    private const string TextTable = "TorlatroIncludeText";
    private const string FileTable = "TorlatroIncludeFile";
    private const string PieceTable = "TorlatroIncludePiece";
    /// <summary>
    /// Prepended to every loaded line, so an empty line still arrives as a non-empty value;
    /// Assemble strips it and treats a row lacking it as an incomplete read.
    /// </summary>
    private const char LineMark = '#';

    internal static string BuildScript(IReadOnlyList<string> libPaths, string charset)
    {
        var script = new System.Text.StringBuilder();
        // ErrorMode=0 lets the reload go on past a file that cannot be loaded; the error is then
        // recorded per file through ScriptError below.
        script.AppendLine("SET ErrorMode=0;");
        // Empty inline tables fix each table's fields, so the Concatenate loads below have a
        // target even when every file fails.
        script.AppendLine(
            $"{TextTable}: LOAD * INLINE [inc_id, line_no, line_text];");
        script.AppendLine(
            $"{FileTable}: LOAD * INLINE [inc_fid, code, total];");
        script.AppendLine(
            $"{PieceTable}: LOAD * INLINE [inc_pid, piece_line, lpiece_len, lpiece_no, lpiece_text];");

        for (var index = 0; index < libPaths.Count; index++)
        {
            // Each line of the file becomes one row keyed by the batch index and its RecNo, read
            // as one record per line in the given charset.
            script.AppendLine(
                $"Concatenate({TextTable}) FIRST {MaxRowsPerFile + 1} LOAD {index} AS inc_id, RecNo() AS line_no, " +
                $"'{LineMark}' & Text(@1:n) AS line_text " +
                $"FROM [{libPaths[index]}] " + "(fix, " + charset + ", no labels, header is 0 lines, record is line);");
            // Alt turns a missing ScriptError into 0, so a successful load writes code 0.
            script.AppendLine("LET vTorlatroIncludeError = Alt(Num(ScriptError), 0);");
            // This is the running row count of the whole text table, not of this file alone;
            // Ranges turns these totals into per-file offsets and counts.
            script.AppendLine("LET vTorlatroIncludeRows = Alt(NoOfRows('TorlatroIncludeText'), 0);");
            script.AppendLine(
                $"Concatenate({FileTable}) LOAD {index} AS inc_fid, $(vTorlatroIncludeError) AS code, " +
                "$(vTorlatroIncludeRows) AS total AUTOGENERATE 1;");
        }

        // Appends the piece table that QlikQvdHeaderReader.PiecesScript builds from line_text,
        // keyed by file id and line number; Reload uses it to restore long lines.
        script.AppendLine(QlikQvdHeaderReader.PiecesScript(
            PieceTable, "inc_id AS inc_pid, line_no AS piece_line", "line_text", TextTable, "lpiece"));

        return script.ToString();
    }

    /// <summary>
    /// Engine request and transport errors never escape: they become Failure on the batch, with
    /// Transient set only for a failed session, and any file results gathered so far are dropped.
    /// </summary>
    internal static async Task<QlikIncludeTextBatch> ReadAsync(
        Func<string, JToken?, int, CancellationToken, Task<JToken>> send,
        int handle,
        IReadOnlyList<string> libPaths,
        CancellationToken ct,
        int retryDelayMs = 0)
    {
        var result = new QlikIncludeTextBatch();
        var reader = new Reader(send, handle, result, ct);
        try
        {
            var files = await reader.ReadDecoded(libPaths);
            // Null means a DoReload returned false, and Reload has already set Failure.
            if (files is null)
            {
                return result;
            }
            // A refused file and a file cut off mid-read are both read again.
            var again = files
                .Where(f => f.Value.ErrorCode is not null || f.Value.NotRead == "incomplete read")
                .Select(f => f.Key)
                .ToList();
            // Only one retry round is made, and each retried path gets a full new UTF-8 then ANSI
            // pass.
            if (again.Count > 0)
            {
                result.Retried += again.Count;
                if (retryDelayMs > 0)
                {
                    await Task.Delay(retryDelayMs, ct);
                }
                var reread = await reader.ReadDecoded(again);
                if (reread is null)
                {
                    return result;
                }
                foreach (var (path, outcome) in reread)
                {
                    // A retry outcome replaces the first one even if it is again refused or
                    // incomplete.
                    files[path] = outcome;
                }
            }
            foreach (var (path, outcome) in files)
            {
                result.Files[path] = outcome;
            }
        }
        catch (QlikEngineRequestException ex)
        {
            // Method holds the last engine call the Reader started, so the message names the step
            // that failed.
            result.Failure = $"{reader.Method} refused (error code {ex.Code?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"})";
        }
        catch (QlikEngineTransportException)
        {
            result.Failure = $"{reader.Method}: the engine session failed";
            result.Transient = true;
        }
        return result;
    }

    // Which rows a reload placed where: each file row holds the running row total after that file.
    internal static List<(int batch, int? code, int offset, int count)> Ranges(
        int batchCount, IReadOnlyList<List<JToken>> fileRows)
    {
        // Later rows for the same id overwrite earlier ones, and rows whose id TryId rejects for
        // this batch size are ignored.
        var codes = new Dictionary<int, int>();
        var totals = new Dictionary<int, int>();
        foreach (var row in fileRows)
        {
            if (QlikQvdHeaderReader.TryId(row, batchCount, out var id))
            {
                codes[id] = (int)QlikQvdHeaderReader.Number(row, 1);
                totals[id] = (int)QlikQvdHeaderReader.Number(row, 2);
            }
        }

        var ranges = new List<(int batch, int? code, int offset, int count)>();
        var offset = 0;
        // Example: totals 10 and 25 for files 0 and 1 give offsets 0 and 10 with counts 10 and 15.
        for (var batch = 0; batch < batchCount; batch++)
        {
            if (!codes.TryGetValue(batch, out var code) || !totals.TryGetValue(batch, out var total))
            {
                // No file row for this file: nothing read for it is trusted.
                ranges.Add((batch, null, offset, -1));
            }
            else
            {
                // A negative count, from a total below the previous one, is treated by Reload the
                // same as a missing file row.
                ranges.Add((batch, code, offset, total - offset));
                offset = total;
            }
        }
        return ranges;
    }

    /// <summary>
    /// Rebuilds one file from its text-table rows, whose columns are file id, line number and
    /// marked text. Expected is the count Ranges gave, and any mismatch makes the whole file
    /// unusable rather than partly read.
    /// </summary>
    internal static QlikIncludeTextFile Assemble(int id, int expected, IReadOnlyList<List<JToken>> rows,
        IReadOnlyDictionary<(int Id, int Piece), string>? pieces = null,
        QlikIncludeTextBatch? counts = null)
    {
        var lines = new List<(int no, string text)>();
        foreach (var row in rows)
        {
            // Column 2's qText is the line as the engine returned it; a row with fewer columns
            // yields null and fails the mark check below.
            var cut = row.Count > 2 ? row[2]["qText"]?.ToString() : null;
            var lineNo = (int)QlikQvdHeaderReader.Number(row, 1);
            // A whole line from the piece table takes precedence and counts as a long line, while
            // a cell of 255 or more characters with no pieces is counted as left cut and kept as
            // it is.
            if (pieces is not null && pieces.TryGetValue((id, lineNo), out var whole))
            {
                cut = whole;
                if (counts is not null)
                {
                    counts.LongLines++;
                }
            }
            else if (cut?.Length >= 255 && counts is not null)
            {
                counts.LinesLeftCut++;
            }
            // Every row must belong to this file and carry the line mark.
            if (!QlikQvdHeaderReader.TryId(row, id + 1, out var fileId) || fileId != id ||
                cut is null || cut.Length == 0 || cut[0] != LineMark)
            {
                return QlikIncludeTextFile.Unusable("incomplete read");
            }
            // Drops the mark, so an empty source line stays an empty string.
            lines.Add((lineNo, cut[1..]));
        }
        // Too few rows, as when Rows stops on an empty page, or a repeated line number, rejects
        // the file.
        if (lines.Count != expected || lines.Select(l => l.no).Distinct().Count() != lines.Count)
        {
            return QlikIncludeTextFile.Unusable("incomplete read");
        }
        // Lines are joined in RecNo order.
        var text = string.Join("\n", lines.OrderBy(l => l.no).Select(l => l.text.TrimEnd('\r')))
            .TrimStart('\uFEFF');
        // Because each line's trailing carriage returns and any leading byte-order marks were
        // trimmed, a CRLF or BOM-prefixed file reads the same as a plain LF one.
        return QlikIncludeTextFile.Read(text);
    }

    /// <summary>
    /// Carries the engine call, session handle, shared result and cancellation token through one
    /// ReadAsync call, and records in Method which engine call is in progress.
    /// </summary>
    private sealed class Reader
    {
        private readonly Func<string, JToken?, int, CancellationToken, Task<JToken>> _send;
        private readonly int _handle;
        private readonly QlikIncludeTextBatch _result;
        private readonly CancellationToken _ct;

        public Reader(Func<string, JToken?, int, CancellationToken, Task<JToken>> send, int handle,
            QlikIncludeTextBatch result, CancellationToken ct)
        {
            _send = send;
            _handle = handle;
            _result = result;
            _ct = ct;
            Method = "SetScript";
        }

        public string Method { get; private set; }

        // Reads every file as UTF-8 first; a file that comes back with replacement characters
        // is read again as ANSI, and the ANSI answer is kept for it.
        public async Task<Dictionary<string, QlikIncludeTextFile>?> ReadDecoded(IReadOnlyList<string> paths)
        {
            var utf8 = await ReadAll(paths, "utf8");
            if (utf8 is null)
            {
                return null;
            }
            // Only UTF-8 texts containing U+FFFD are read again; a file without text, such as a
            // refused one, never is.
            var ansiPaths = paths.Where(p => utf8[p].Text?.Contains('\uFFFD') ?? false).ToList();
            var ansi = ansiPaths.Count == 0
                ? new Dictionary<string, QlikIncludeTextFile>(StringComparer.OrdinalIgnoreCase)
                : await ReadAll(ansiPaths, "ansi");
            if (ansi is null)
            {
                return null;
            }
            // Counted per path read again, whatever the ANSI outcome.
            _result.AnsiRereads += ansiPaths.Count;
            var decoded = new Dictionary<string, QlikIncludeTextFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                // The ANSI outcome wins even if it is itself refused or incomplete.
                var chosen = ansi.GetValueOrDefault(path) ?? utf8[path];
                // Text that still carries NULs is in an encoding neither read supports.
                decoded[path] = chosen.Text?.Contains('\0') ?? false
                    ? QlikIncludeTextFile.Unusable("unsupported encoding")
                    : chosen;
            }
            return decoded;
        }

        private async Task<Dictionary<string, QlikIncludeTextFile>?> ReadAll(
            IReadOnlyList<string> paths, string charset)
        {
            var outcome = new Dictionary<string, QlikIncludeTextFile>(StringComparer.OrdinalIgnoreCase);
            var queue = paths.ToList();
            while (queue.Count > 0)
            {
                var batch = queue.Take(BatchSize).ToList();
                var loaded = await Reload(batch, charset);
                if (loaded is null)
                {
                    return null;
                }
                foreach (var (path, file) in loaded.Value.Files)
                {
                    outcome[path] = file;
                }
                // Deferred paths go to the front so they load in the next reload; every reload
                // settles at least one path, so the loop ends.
                queue = loaded.Value.Deferred.Concat(queue.Skip(batch.Count)).ToList();
            }
            return outcome;
        }

        private async Task<(Dictionary<string, QlikIncludeTextFile> Files, List<string> Deferred)?> Reload(
            IReadOnlyList<string> batch, string charset)
        {
            // SetScript replaces the whole session-app script with this batch's script, which the
            // reload below then runs.
            Method = "SetScript";
            await _send(Method,
                new JObject { ["qScript"] = QlikIncludeTextReader.BuildScript(batch, charset) },
                _handle, _ct);
            Method = "DoReload";
            var reply = await _send(Method,
                new JObject { ["qMode"] = 0, ["qPartial"] = false, ["qDebug"] = false },
                _handle, _ct);
            // Counted before the reply is checked, so a reload that returns false still counts.
            _result.Reloads++;
            // Only an explicit false fails the batch; a missing qReturn is taken as success.
            if (reply["qReturn"]?.Value<bool?>() == false)
            {
                _result.Failure = $"{Method} returned false";
                return null;
            }

            Method = "GetTableData";
            var files = new Dictionary<string, QlikIncludeTextFile>(StringComparer.OrdinalIgnoreCase);
            var deferred = new List<string>();
            // Row budget shared by this reload's files; a file that would exceed it is deferred,
            // not cut.
            var budget = MaxRowsPerReload;

            // The file and piece tables are read whole up front, and text rows are then fetched
            // per file by offset.
            var fileRows = await QlikQvdHeaderReader.ReadTable(_send, _handle, FileTable, _ct);
            var ranges = QlikIncludeTextReader.Ranges(batch.Count, fileRows);
            var textRows = await QlikQvdHeaderReader.ReadTable(_send, _handle, PieceTable, _ct);
            // Piece rows are regrouped into whole lines keyed by file id and line number, from
            // their text in column 2; rows whose id TryId rejects yield no key.
            var pieces = QlikQvdHeaderReader.Reassemble<(int, int)>(textRows, row =>
                QlikQvdHeaderReader.TryId(row, batch.Count, out var id)
                    ? (id, (int)QlikQvdHeaderReader.Number(row, 1))
                    : null,
                2, out _);
            // Checks run in order: missing row, script-error code, size cap, then budget, so a
            // refused or oversized file is never deferred.
            foreach (var (batchIndex, code, readFrom, count) in ranges)
            {
                var path = batch[batchIndex];
                if (code is null || count < 0)
                {
                    // No file row came back for this file, so none of its lines are trusted.
                    files[path] = QlikIncludeTextFile.Unusable("incomplete read");
                }
                else if (code != 0)
                {
                    files[path] = QlikIncludeTextFile.Refused(code.Value);
                }
                else if (count > MaxRowsPerFile)
                {
                    files[path] = QlikIncludeTextFile.Unusable("size cap");
                }
                else if (count > budget)
                {
                    deferred.Add(path);
                }
                else
                {
                    budget -= count;
                    // Rows are fetched only for files that pass every check, so rejected files
                    // cost no GetTableData paging.
                    files[path] = QlikIncludeTextReader.Assemble(batchIndex, count, await Rows(readFrom, count), pieces, _result);
                }
            }
            return (files, deferred);
        }

        /// <summary>
        /// Pages through the text table from start for count rows, at most PageRows per call; each
        /// row becomes its list of qValue cells, or an empty list when qValue is missing.
        /// </summary>
        private async Task<List<List<JToken>>> Rows(int start, int count)
        {
            var rows = new List<List<JToken>>();
            var offset = start;
            while (offset < start + count)
            {
                var page = await _send(Method, new JObject
                {
                    ["qOffset"] = offset,
                    ["qRows"] = Math.Min(PageRows, start + count - offset),
                    ["qSyntheticMode"] = false,
                    ["qTableName"] = TextTable,
                }, _handle, _ct);
                var got = page["qData"] as JArray ?? new JArray();
                rows.AddRange(got.Select(r => (r["qValue"] as JArray ?? new JArray()).ToList()));
                // An empty page ends the read early, and Assemble then rejects the file on its row
                // count.
                if (got.Count == 0)
                {
                    break;
                }
                // Advances by a full page whatever the page returned.
                offset += PageRows;
            }
            return rows;
        }

    }
}
