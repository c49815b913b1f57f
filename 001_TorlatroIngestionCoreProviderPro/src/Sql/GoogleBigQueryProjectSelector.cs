using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Decides, for one BigQuery ingestion, which of the Google Cloud projects the service account can LIST it
/// actually scans, from the configured project entries of each account.
/// </summary>
/// <remarks>Three forms of entry:<br/>
/// - <b>A literal project id</b> (the default): scanned as written.<br/>
/// - <b><c>regex:&lt;pattern&gt;</c></b>: every project whose id matches the whole pattern, case-insensitively.<br/>
/// - <b><c>!regex:&lt;pattern&gt;</c></b>: exclusion, only meaningful next to at least one <c>regex:</c> entry:
///   <c>orders-dw,regex:.*-prd,!regex:legacy-.*</c> scans orders-dw plus every project ending in -prd except
///   those starting with legacy-. Literal ids are always scanned regardless of the exclusions.<br/>
/// If several accounts list entries the union is scanned: nothing is dropped.
/// Every pattern must select at least one visible project: if an entry matches no project,
/// <see cref="Resolve"/> throws rather than scan a partial set, because a successful diff ingestion DELETES
/// everything it scanned before from the projects missing this time.</remarks>
internal sealed class GoogleBigQueryProjectSelector
{
    /// <summary>Marks an include pattern.</summary>
    internal const string IncludePrefix = "regex:";

    /// <summary>Marks an exclusion pattern: the projects the include <c>regex:</c> entries select minus these.</summary>
    internal const string ExcludePrefix = "!regex:";

    private readonly List<(string Raw, Regex Regex)> _includes;
    private readonly List<(string Raw, Regex Regex)> _excludes;

    private GoogleBigQueryProjectSelector(string settingName, List<string> literals, List<(string, Regex)> includes, List<(string, Regex)> excludes)
    {
        SettingName = settingName;
        Literals = literals;
        _includes = includes;
        _excludes = excludes;
    }

    /// <summary>The connection parameter, used in error messages.</summary>
    public string SettingName { get; }

    /// <summary>The literal project ids, scanned even when they do not appear in the project listing.</summary>
    public IReadOnlyList<string> Literals { get; }

    /// <summary>The include patterns, in the order the account set them.</summary>
    public IReadOnlyList<string> Includes => _includes.Select(i => i.Raw).ToList();

    /// <summary>The exclusion patterns, in the order the account set them.</summary>
    public IReadOnlyList<string> Excludes => _excludes.Select(e => e.Raw).ToList();

    /// <summary>True when at least one entry is a <c>regex:</c> pattern, so project discovery (listing) is required.</summary>
    public bool HasPatterns => _includes.Count > 0;

    /// <summary>
    /// Yields the pattern text of both include and exclusion entries without their prefix. Literal
    /// ids and entries with nothing after the prefix are dropped.
    /// </summary>
    internal static IEnumerable<string> PatternsOf(IEnumerable<string> entries)
        => entries.Select(e => e.Trim()).Select(StripPrefix).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!);

    /// <summary>
    /// Parses the entries of all accounts of one ingestion into a selector. A malformed pattern fails early
    /// so the ingestion does not start a scan that has to be thrown away.
    /// </summary>
    public static GoogleBigQueryProjectSelector Parse(string settingName, IEnumerable<string> entries)
    {
        var literals = new List<string>();
        var includes = new List<(string, Regex)>();
        var excludes = new List<(string, Regex)>();

        // Blank entries are skipped, so stray commas or spaces in the setting produce no literal.
        foreach (var entry in entries.Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            if (entry.StartsWith(ExcludePrefix, StringComparison.OrdinalIgnoreCase))
                excludes.Add((entry, Compile(settingName, entry, entry[ExcludePrefix.Length..].Trim())));
            else if (entry.StartsWith(IncludePrefix, StringComparison.OrdinalIgnoreCase))
                includes.Add((entry, Compile(settingName, entry, entry[IncludePrefix.Length..].Trim())));
            else
                literals.Add(entry);
        }

        // An exclusion alone would silently have no effect, because literals ignore exclusions. It
        // is rejected instead.
        if (excludes.Count > 0 && includes.Count == 0)
            throw new ArgumentException(
                $"Google BigQuery: '{settingName}' has an exclusion ({string.Join(", ", excludes.Select(e => $"'{e.Item1}'"))}) " +
                $"but no '{IncludePrefix}' entry to exclude from. An exclusion only filters the projects that a " +
                $"'{IncludePrefix}<pattern>' entry selects; literal project ids are always scanned.");

        // Literals are deduplicated and sorted ordinally, so ids differing only in case both stay.
        // Include and exclude lists keep the order they were written in.
        return new GoogleBigQueryProjectSelector(settingName, literals.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(), includes, excludes);
    }

    /// <summary>
    /// The project ids to scan: the literal ids, plus the listed projects matching an include pattern
    /// and no exclusion that the entries have not already named literally.
    /// Throws when an include pattern selects no project after the exclusions (a clear failure beats scanning on).
    /// </summary>
    public IReadOnlyList<string> Resolve(IReadOnlyCollection<string> visibleProjects)
    {
        // Without include patterns the listing is never consulted. Literals are returned even when
        // the account cannot see them.
        if (!HasPatterns)
            return Literals;

        // Deduplicating the listing keeps the project count in the error message a count of
        // distinct ids.
        var candidates = visibleProjects.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var selected = new SortedSet<string>(Literals, StringComparer.Ordinal);
        var literals = new HashSet<string>(Literals, StringComparer.OrdinalIgnoreCase);
        var unmatched = new List<string>();

        foreach (var (raw, include) in _includes)
        {
            // Exclusions apply before the emptiness check. An include whose every match is
            // excluded counts as unmatched and stops the resolve.
            var matched = candidates.Where(p => include.IsMatch(p) && !_excludes.Any(x => x.Regex.IsMatch(p))).ToList();
            if (matched.Count == 0)
                unmatched.Add(raw);
            // Literals compare case-insensitively here while the result set is ordinal. A literal
            // Orders-DW therefore keeps a listed orders-dw from being added as a second entry.
            selected.UnionWith(matched.Where(m => !literals.Contains(m)));
        }

        // All unmatched patterns are gathered first, so one error names every failing entry
        // instead of only the first.
        if (unmatched.Count > 0)
            throw new ArgumentException(
                $"Google BigQuery: {string.Join(", ", unmatched.Select(u => $"'{u}'"))} in '{SettingName}' " +
                $"selected no project{(_excludes.Count > 0 ? " (after the exclusions)" : "")}. This service account can " +
                $"list {candidates.Count} project(s); the other entries of '{SettingName}' select {Names(selected)}. " +
                "The scan was stopped rather than run without the projects this entry should select: a diff ingestion would delete " +
                "everything previously scanned from them. A pattern must match the WHOLE project id (case-insensitive), and a project is " +
                "listed only when the service account has a project-level role there (for example roles/bigquery.metadataViewer) and the BigQuery API is enabled in it.");

        // The ids come out in ordinal order.
        return selected.ToList();
    }

    /// <summary>True when an include pattern matches this project and no exclusion does.</summary>
    public bool SelectsByPattern(string projectId) => _includes.Any(i => i.Regex.IsMatch(projectId)) && !_excludes.Any(x => x.Regex.IsMatch(projectId));

    /// <summary>The include patterns matching a project, raw as the account wrote them.</summary>
    public IReadOnlyList<string> IncludesMatching(string projectId) => _includes.Where(i => i.Regex.IsMatch(projectId)).Select(i => i.Raw).ToList();

    internal static string Names(IReadOnlyCollection<string> projects, int max = 100)
    {
        if (projects.Count == 0)
            return "none";
        var shown = string.Join(", ", projects.Take(max));
        // With max 100 and 105 projects this gives "105 [first 100 ids, and 5 more]". The ids keep
        // the collection's own order.
        return projects.Count <= max ? $"{projects.Count} [{shown}]" : $"{projects.Count} [{shown}, and {projects.Count - max} more]";
    }

    private static string? StripPrefix(string entry)
    {
        if (entry.StartsWith(ExcludePrefix, StringComparison.OrdinalIgnoreCase))
            return entry[ExcludePrefix.Length..].Trim();
        if (!entry.StartsWith(IncludePrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        return entry[IncludePrefix.Length..].Trim();
    }

    private static Regex Compile(string settingName, string entry, string pattern)
    {
        if (pattern.Length == 0)
            throw new ArgumentException($"Google BigQuery: '{settingName}' entry '{entry}' has no pattern after the prefix.");
        // Bounds pattern length before compilation, so an oversized entry fails with a short
        // message.
        if (pattern.Length > 2000)
            throw new ArgumentException($"Google BigQuery: a pattern in '{settingName}' is longer than {2000} characters.");
        try
        {
            // Compiling the bare pattern first rejects input that only parses once wrapped. For
            // example, x)|(?:y becomes valid inside ^(?:...)\z but is not a standalone expression.
            TenantPattern.Compile(pattern, RegexOptions.None);
            // Anchoring makes the pattern match the whole id. The non-capturing group keeps an
            // alternation such as a|b anchored on both branches, and \z, unlike $, refuses a
            // trailing newline.
            return TenantPattern.Compile($"^(?:{pattern})\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (RegexParseException ex)
        {
            // Parse errors are rethrown as ArgumentException, like the other configuration errors,
            // with the raw entry named.
            throw new ArgumentException($"Google BigQuery: '{settingName}' entry '{entry}' is not a valid regular expression: {ex.Message}", ex);
        }
    }
}
