using System.Text;
using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// What the include pass found, for the extract's diagnostics.
/// </summary>
public sealed class QlikIncludeStats
{
    /// <summary>
    /// Live directives only. Each ends as exactly one of Spliced, Refused or Skipped, so Directives
    /// = Spliced + Refused + Skipped.
    /// </summary>
    public int Directives { get; set; }

    public int EngineCalls { get; set; }

    public int Spliced { get; set; }

    /// <summary>How many of those came over the session's TEXT reads rather than by engine call.</summary>
    public int SplicedFromText { get; set; }

    /// <summary>
    /// The fetch ran but returned no content.
    /// </summary>
    public int Refused { get; set; }

    public int Skipped { get; set; }

    /// <summary>Directives commented out of the script — not live code, so not Skipped.</summary>
    public int Commented { get; set; }

    /// <summary>
    /// Skipped and the per-reason counts move together, so Skipped equals the sum of
    /// SkippedByReason.
    /// </summary>
    public void Skip(string reason)
    {
        Skipped++;
        SkippedByReason[reason] = SkippedByReason.GetValueOrDefault(reason) + 1;
    }

    /// <summary>Folds another cell's counts into this one.</summary>
    public void Add(QlikIncludeStats other)
    {
        Commented += other.Commented;
        Directives += other.Directives;
        EngineCalls += other.EngineCalls;
        Spliced += other.Spliced;
        SplicedFromText += other.SplicedFromText;
        Refused += other.Refused;
        Skipped += other.Skipped;

        foreach (var (reason, count) in other.SkippedByReason)
            SkippedByReason[reason] = SkippedByReason.GetValueOrDefault(reason) + count;

        foreach (var (name, count) in other.UnresolvedVariables)
            UnresolvedVariables[name] = UnresolvedVariables.GetValueOrDefault(name) + count;
    }

    /// <summary>
    /// Keys come out in ordinal order, e.g. "depth cap x1, repeat x2".
    /// </summary>
    public string SkippedReasons() => SkippedByReason.Count == 0
        ? "none"
        : string.Join(", ", SkippedByReason.Select(r => $"{r.Key} x{r.Value}"));

    /// <summary>
    /// Why each skipped directive was not spliced, and how many times.
    /// </summary>
    public SortedDictionary<string, int> SkippedByReason { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The variables each skip left unresolved, and how many times — the one a real folder
    /// variable supplies is the one to configure.
    /// </summary>
    public SortedDictionary<string, int> UnresolvedVariables { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// What one include fetch returned, and where it came from.
/// </summary>
internal readonly record struct QlikIncludeFetch(string? Content, bool EngineCall, bool FromText)
{
    /// <summary>
    /// Counts toward EngineCalls; Known counts toward neither EngineCalls nor SplicedFromText.
    /// </summary>
    public static QlikIncludeFetch Engine(string content) => new(content, EngineCall: true, FromText: false);

    public static QlikIncludeFetch Known(string content) => new(content, EngineCall: false, FromText: false);

    public static QlikIncludeFetch Text(string content) => new(content, EngineCall: false, FromText: true);

    /// <summary>
    /// Null content, so the directive is counted as Refused.
    /// </summary>
    public static QlikIncludeFetch NotRead => new(null, false, false);
}

/// <summary>
/// Resolves a script's include directives against live engine contents.
///
/// The directive is spliced where the engine itself would have spliced it, under the same
/// rule the engine has: the cell's own variable declarations are in scope at the point of
/// the directive.
/// </summary>
internal static class QlikScriptIncludeResolver
{
    // Enough for shared library conventions; a directive cycle is stopped by the seen set and
    // the per application fetch cap.
    internal const int MaxDepth = 3;
    /// <summary>
    /// Counts fetch attempts, including refused and size-capped ones.
    /// </summary>
    internal const int MaxCallsPerApp = 20;
    internal const int MaxFileChars = 1_000_000;
    internal const int MaxTotalChars = 4_000_000;

    /// <summary>
    /// Matches $(Include=...) or $(Must_Include=...) plus an optional ';'. The path may hold $(var)
    /// references but no other parentheses, e.g. "$(Include=$(vLib)/a.qvs);" gives path
    /// "$(vLib)/a.qvs".
    /// </summary>
    private static readonly Regex IncludeDirective = new(
        @"\$\(\s*(?:Must_)?Include\s*=\s*(?<path>(?:\$\([^()]*\)|[^()])*?)\s*\)\s*;?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every fetch counts as an engine call, and unread directives are dropped from the output.
    /// </summary>
    public static Task<(string Script, QlikIncludeStats Stats)> ResolveAsync(
        string script,
        Func<string, CancellationToken, Task<string?>> fetch,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? pinned = null)
        => ResolveAsync(
            script,
            async (path, token) => QlikIncludeFetch.Engine(await fetch(path, token)),
            keepUnread: false,
            ct,
            pinned);

    public static async Task<(string Script, QlikIncludeStats Stats)> ResolveAsync(
        string script,
        Func<string, CancellationToken, Task<QlikIncludeFetch>> fetch,
        bool keepUnread,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? pinned = null)
    {
        var stats = new QlikIncludeStats();

        // With no "include" anywhere, no directive can match, so the script comes back unchanged
        // with zero stats. A null script comes back as null.
        if (string.IsNullOrEmpty(script) || script.IndexOf("include", StringComparison.OrdinalIgnoreCase) < 0)
            return (script, stats);

        var state = new State(fetch, stats, keepUnread, pinned);
        // One variable table is shared across all nesting levels. Variables set inside an included
        // file stay visible to later directives in the parent.
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in pinned ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
            variables[name] = value;

        var resolved = await Expand(script, 0, variables, state, ct);
        return (resolved, stats);
    }

    private sealed class State(
        Func<string, CancellationToken, Task<QlikIncludeFetch>> fetch,
        QlikIncludeStats stats,
        bool keepUnread,
        IReadOnlyDictionary<string, string>? pinned)
    {
        public Func<string, CancellationToken, Task<QlikIncludeFetch>> Fetch { get; } = fetch;
        public QlikIncludeStats Stats { get; } = stats;
        public bool KeepUnread { get; } = keepUnread;
        public IReadOnlyDictionary<string, string>? Pinned { get; } = pinned;

        /// <summary>
        /// Keyed on the expanded path, case-insensitively, so a file is fetched at most once per
        /// resolve call.
        /// </summary>
        public HashSet<string> Seen { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int Fetches { get; set; }
        public long TotalChars { get; set; }
    }

    private static async Task<string> Expand(
        string text,
        int depth,
        Dictionary<string, string> variables,
        State state,
        CancellationToken ct)
    {
        var output = new StringBuilder(text.Length);
        var last = 0;

        // A directive inside a comment is not live code: it is counted and left in place.
        var code = QlikSenseOnPremScriptParser.BlankComments(text);
        // Matches run on the original text. A match whose first character differs in the blanked
        // copy starts inside a comment. Since last does not move, that directive stays in the
        // output as part of the next head.
        foreach (Match match in IncludeDirective.Matches(text))
        {
            if (code[match.Index] != text[match.Index])
            {
                state.Stats.Commented++;
                continue;
            }

            var head = text[last..match.Index];
            output.Append(head);
            // Only declarations before the directive are in scope, as they are in the engine.
            Merge(variables, QlikSenseOnPremScriptParser.CollectScriptVariables(head, state.Pinned));
            last = match.Index + match.Length;

            state.Stats.Directives++;
            var fetched = await Fetch(match.Groups["path"].Value, depth, variables, state, ct);

            if (fetched == null)
            {
                // Otherwise the directive is removed from the output.
                if (state.KeepUnread)
                    output.Append(match.Value);

                continue;
            }

            // The newlines stop the spliced text from joining the lines around the directive.
            output.Append('\n');
            output.Append(await Expand(fetched, depth + 1, variables, state, ct));
            output.Append('\n');
        }

        var tail = text[last..];
        output.Append(tail);
        Merge(variables, QlikSenseOnPremScriptParser.CollectScriptVariables(tail, state.Pinned));
        return output.ToString();
    }

    /// <returns>The file's text, or null when that include is skipped.</returns>
    private static async Task<string?> Fetch(
        string rawPath,
        int depth,
        Dictionary<string, string> variables,
        State state,
        CancellationToken ct)
    {
        // The path is expanded first, then one wrapping pair of brackets or quotes is stripped.
        var path = Unwrap(QlikSenseOnPremScriptParser.ExpandVariables(rawPath, variables) ?? "");

        // The check order matters. An unresolved path never enters Seen. A path refused at the
        // depth cap can still be fetched later at a shallower depth. A path hit by the call cap is
        // already marked seen. Only the first matching reason is recorded.
        var skip = path.Length == 0 || QlikSenseOnPremLineage.HasUnresolvedVariable(path)
            ? "unresolved variable"
            : depth >= MaxDepth
                ? "depth cap"
                : !state.Seen.Add(path)
                    ? "repeat"
                    : state.Fetches >= MaxCallsPerApp
                        ? "call cap"
                        : null;

        if (skip != null)
        {
            state.Stats.Skip(skip);

            if (skip == "unresolved variable")
            {
                // The reason says WHY; the variables themselves say WHAT to configure.
                foreach (var name in path.Length == 0 ? new[] { "(empty)" } : QlikSenseOnPremLineage.UnresolvedVariableNames(path))
                    state.Stats.UnresolvedVariables[name] = state.Stats.UnresolvedVariables.GetValueOrDefault(name) + 1;
            }

            return null;
        }

        state.Fetches++;
        var fetch = await state.Fetch(path, ct);
        if (fetch.EngineCall)
            state.Stats.EngineCalls++;

        var content = fetch.Content;

        if (content == null)
        {
            state.Stats.Refused++;
            return null;
        }

        // Oversized content still uses up a fetch and its Seen entry but adds nothing to
        // TotalChars. E.g. at 3,500,000 chars a 600,000-char file is skipped, while a 400,000-char
        // one still fits.
        if (content.Length > MaxFileChars || state.TotalChars + content.Length > MaxTotalChars)
        {
            state.Stats.Skip("size cap");
            return null;
        }

        state.TotalChars += content.Length;
        state.Stats.Spliced++;
        if (fetch.FromText)
            state.Stats.SplicedFromText++;

        return content;
    }

    private static void Merge(Dictionary<string, string> into, Dictionary<string, string> from)
    {
        foreach (var (name, value) in from)
            into[name] = value;
    }

    private static string Unwrap(string value)
    {
        var trimmed = value.Trim();
        // Only a matching pair is stripped, e.g. "[a b.qvs]" gives "a b.qvs". A lone quote of
        // length one is kept.
        if (trimmed.Length >= 2 &&
            ((trimmed[0] == '[' && trimmed[^1] == ']') ||
             (trimmed[0] == '\'' && trimmed[^1] == '\'') ||
             (trimmed[0] == '"' && trimmed[^1] == '"')))
        {
            trimmed = trimmed[1..^1].Trim();
        }

        return trimmed;
    }
}
