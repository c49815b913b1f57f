using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// The client-side connection exclusion: a connection whose name equals a configured exact name or
/// matches a configured glob is excluded. Globs (<c>*</c> and <c>?</c>, case-insensitive, matched
/// against the entire name) are used rather than regular expressions, so no pattern can fail to compile.
/// </summary>
internal sealed class QlikConnectionExclusion
{
    private readonly List<string> _patterns;
    private readonly HashSet<string> _names;

    /// <summary>A verdict is a pure function of the connection name, so it is memoized per name
    /// instead of re-walking the globs each time the same connection is tested.</summary>
    private readonly Dictionary<string, bool> _verdicts = new(StringComparer.OrdinalIgnoreCase);

    public QlikConnectionExclusion(IEnumerable<string> patterns, IEnumerable<string>? exactNames = null)
    {
        // Patterns are trimmed, blanks dropped and case-insensitive duplicates removed, so the
        // count of patterns matching nothing does not count the same glob twice. A null entry
        // would throw here.
        _patterns = (patterns ?? Array.Empty<string>()).Select(p => p.Trim()).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Null and empty exact names are dropped. Exact names are not trimmed, unlike patterns.
        _names = new HashSet<string>((exactNames ?? Array.Empty<string>()).OfType<string>().Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when this carries no pattern and no exact name — the all-sources default.</summary>
    public bool IsEmpty => _patterns.Count == 0 && _names.Count == 0;

    public int PatternCount => _patterns.Count;

    public int ExactNameCount => _names.Count;

    /// <summary>True when <paramref name="name"/> is excluded by an exact name or by any glob, whole-name,
    /// case-insensitive. Verdicts are memoized per name.</summary>
    public bool Matches(string? name)
    {
        // Null or empty names are never excluded, and an empty exclusion never builds the cache.
        if (IsEmpty || string.IsNullOrEmpty(name)) return false;
        // The cache uses the same case-insensitive comparer as the glob, so "Sales" and "SALES"
        // share one verdict.
        if (!_verdicts.TryGetValue(name, out var matched))
        {
            matched = _names.Contains(name) || _patterns.Any(p => GlobMatch(p, name));
            _verdicts[name] = matched;
        }
        return matched;
    }

    /// <summary>
    /// How many glob patterns match NO listed connection — a defensive count
    /// recording a typo so it is visible rather than silently moot.
    /// </summary>
    public int PatternsMatchingNone(IEnumerable<QlikDataConnection> connections)
    {
        var names = connections.Select(c => c.Name).OfType<string>().ToList();
        // Only globs are checked. Exact names that match nothing are not counted.
        return _patterns.Count(p => !names.Any(n => GlobMatch(p, n)));
    }

    /// <summary>
    /// Case-insensitive whole-string glob: <c>*</c> matches any run, <c>?</c> any single character.
    /// Standard backtracking matcher — bounded, no regex engine (so no pattern can fail to compile).
    /// </summary>
    internal static bool GlobMatch(string pattern, string text)
    {
        var p = 0;
        var t = 0;
        // star records the last '*' seen, and mark records the text position it currently absorbs
        // up to. When a later mismatch occurs, the '*' takes one more character and matching
        // resumes. Example: "a*c" against "abbc" retries at mark 1, 2 and 3.
        var star = -1;
        var mark = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                mark = t;
            }
            else if (p < pattern.Length && (pattern[p] == '?' || SameChar(pattern[p], text[t])))
            {
                p++;
                t++;
            }
            else if (star >= 0)
            {
                p = star + 1;
                t = ++mark;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    /// <summary>
    /// The invariant upper-case comparison keeps matching independent of the current culture.
    /// </summary>
    private static bool SameChar(char a, char b) => a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);

    public static QlikConnectionExclusion None { get; } = new(Array.Empty<string>());
}
