/*
 * Tallies the outcome of each included file once, with keys compared case-insensitively, beside
 * run-wide counters that callers set directly. Describe renders everything as one line, and
 * HasProblems flags refusals, unread files, refused sessions or a stopping failure.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>What reading the included files reached and what it could not.</summary>
/// <remarks>
/// Each file is counted once. Refused files are counted by the engine's script-error code,
/// the others by the reason they were not read.
/// </remarks>
internal sealed class QlikIncludeTextStats
{
    /// <summary>
    /// Keys already counted; a repeated key, in any letter case, changes nothing.
    /// </summary>
    private readonly HashSet<string> _counted = new(StringComparer.OrdinalIgnoreCase);

    public int FilesRequested { get; private set; }
    public int FilesRead { get; private set; }
    public int FromCache { get; private set; }
    public int Reloads { get; set; }
    public int AnsiRereads { get; set; }
    public int Retried { get; set; }
    public int LongLines { get; set; }
    public int LinesLeftCut { get; set; }
    public int SessionRetries { get; set; }
    public int SessionUnavailable { get; set; }
    /// <summary>
    /// Sorted, so Describe lists codes in ascending order.
    /// </summary>
    public SortedDictionary<int, int> RefusedByCode { get; } = new();
    /// <summary>
    /// Ordinal ordering of reasons keeps Describe's output stable.
    /// </summary>
    public SortedDictionary<string, int> NotRead { get; } = new(StringComparer.Ordinal);
    public string? Failure { get; set; }

    /// <summary>
    /// Retries, ANSI re-reads and cut lines alone do not count as problems.
    /// </summary>
    public bool HasProblems =>
        RefusedByCode.Count > 0 || NotRead.Count > 0 || SessionUnavailable > 0 || Failure is not null;

    internal void Count(string key, QlikIncludeTextFile outcome, bool fromCache)
    {
        if (!_counted.Add(key))
        {
            return;
        }
        FilesRequested++;
        if (fromCache)
        {
            FromCache++;
        }
        // Text means read, even if an error code is also set. Otherwise an error code means
        // refused, and otherwise the file counts under its NotRead reason, which defaults to
        // incomplete read.
        if (outcome.Text is not null)
        {
            FilesRead++;
        }
        else if (outcome.ErrorCode is { } code)
        {
            RefusedByCode[code] = RefusedByCode.GetValueOrDefault(code) + 1;
        }
        else
        {
            var reason = outcome.NotRead ?? "incomplete read";
            NotRead[reason] = NotRead.GetValueOrDefault(reason) + 1;
        }
    }

    public string Describe()
    {
        var refused = RefusedByCode.Count == 0
            ? "none"
            : string.Join(", ", RefusedByCode.Select(c => $"{c.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)} x{c.Value}"));
        var other = NotRead.Count == 0
            ? "none"
            : string.Join(", ", NotRead.Select(r => $"{r.Key} x{r.Value}"));
        var detail = $"{FilesRequested} files needed as text, {FilesRead} read " +
                     $"({FromCache} answered by this run's earlier reads), " +
                     $"refused by script-error code: {refused}, not read: {other}, {Reloads} session-app reloads " +
                     $"({AnsiRereads} files re-read as ANSI, {Retried} read a second time after a " +
                     $"refusal or an incomplete read, {SessionRetries} retried with a fresh session, " +
                     $"{SessionUnavailable} reads the engine refused outright), " +
                     $"{LongLines} long lines read back whole in pieces, {LinesLeftCut} left cut at " +
                     "255 characters";
        // Any failure is appended last, after STOPPED, so the counts still show how far reading
        // got.
        return Failure is null ? detail : $"{detail}, STOPPED: {Failure}";
    }
}
