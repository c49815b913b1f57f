using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Pure parsers for the Hive shared-view SQL path: pulls the SELECT body out of a
/// <c>CREATE VIEW</c> DDL, and the (defaultDatabase, table) source references out of
/// that body for the lineage. No DB access — unit-testable.
/// </summary>
public static class HiveViewSql
{
    /// <summary>
    /// The match is anchored at the start, and the lazy .*? stops at the first AS that is followed
    /// by a query keyword. The lookahead keeps that keyword in the body.
    /// </summary>
    private static readonly Regex ViewBodyRe = new(
        @"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?(?:MATERIALIZED\s+)?VIEW\b.*?\bAS\b\s*(?=SELECT|WITH|\(|FROM|MAP|REDUCE)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Collects CTE names so that a later FROM on a CTE is not reported as a table; names are
    /// lowercased for case-insensitive lookup.
    /// </summary>
    private static readonly Regex CteRe = new(
        @"(?:\bWITH\b|,)\s*`?([A-Za-z0-9_]+)`?\s+AS\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures one or two dotted identifier parts, with optional backticks.
    /// </summary>
    private static readonly Regex TableRefRe = new(
        @"\b(?:FROM|JOIN)\s+`?([A-Za-z0-9_]+)`?(?:\s*\.\s*`?([A-Za-z0-9_]+)`?)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string? ExtractViewBody(string? ddl)
    {
        if (string.IsNullOrWhiteSpace(ddl))
            return null;
        var m = ViewBodyRe.Match(ddl);
        if (!m.Success)
            return null;
        // The match starts at index 0, so its length marks where the body begins.
        var body = ddl[m.Length..].Trim();
        return body.Length == 0 ? null : body;
    }

    /// <summary>
    /// Returns an empty list for blank SQL. Duplicate references are kept, so a table joined twice
    /// appears twice.
    /// </summary>
    public static List<(string? Db, string Table)> ExtractSourceTables(string? sql, string defaultDb)
    {
        var refs = new List<(string? Db, string Table)>();
        if (string.IsNullOrWhiteSpace(sql))
            return refs;
        var ctes = new HashSet<string>(
            CteRe.Matches(sql).Select(m => m.Groups[1].Value.ToLowerInvariant()), StringComparer.Ordinal);
        foreach (Match m in TableRefRe.Matches(sql))
        {
            var first = m.Groups[1].Value;
            var second = m.Groups[2].Success ? m.Groups[2].Value : null;
            // Qualified references are kept even when the table name matches a CTE.
            if (second != null)
                refs.Add((first, second)); // db.table
            else if (!ctes.Contains(first.ToLowerInvariant()))
                refs.Add((defaultDb, first)); // unqualified → the view's database
        }
        return refs;
    }
}
