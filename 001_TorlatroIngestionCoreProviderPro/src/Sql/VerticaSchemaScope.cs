using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public static class VerticaSchemaScope
{
    // Every schema-scoped query contains a NOT IN ('v_catalog', ...) filter. A condition on
    // the same expression is added to it, so the query keeps its own column projection.
    private static readonly Regex SystemSchemaFilter = TenantPattern.Compile(
        @"(?<expr>\b[A-Za-z_][\w$]*(?:\.[A-Za-z_][\w$]*)?)\s+NOT\s+IN\s*\(\s*'v_catalog'(?:\s*,\s*'[^']*')*\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lists only user schemas, so its own NOT IN list also matches SystemSchemaFilter and can be
    /// scoped by TryInject.
    /// </summary>
    public const string ListUserSchemasSql =
        "SELECT schema_name FROM v_catalog.schemata "
        + "WHERE is_system_schema = false "
        + "AND schema_name NOT IN ('v_catalog', 'v_monitor', 'v_internal', 'v_internal_tables', 'v_txtindex', 'v_func', 'v_secret_managers')";

    // Configured schemas: one value per line; ',' and ';' are also accepted.
    private static readonly char[] EntrySeparators = new[] { '\r', '\n', ',', ';' };

    public static IReadOnlyList<string> Missing(IReadOnlyCollection<string> schemas, IEnumerable<string> visible)
    {
        var known = new HashSet<string>(visible, StringComparer.OrdinalIgnoreCase);
        // Comparison ignores case, and each missing name is reported once even if configured
        // twice; an empty schemas list yields an empty result.
        return schemas.Where(s => !known.Contains(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string MissingMessage(IReadOnlyCollection<string> missing, string database)
    {
        var scope = string.IsNullOrWhiteSpace(database) ? "the database" : $"database '{database}'";
        return $"Vertica: the Schemas setting lists {missing.Count} schema(s) that {scope} does not have, "
            + $"or that the connection user cannot see: {string.Join(", ", missing)}. "
            + "The scan stopped and nothing was removed from Torlatro. Correct the name, or grant USAGE on the schema. "
            + "To stop scanning a schema, remove it from the list.";
    }

    // Strips a configured database prefix from each schema entry. The longest matching
    // database wins, so 'sales' and 'sales_archive' cannot shadow each other.
    public static IReadOnlyList<string> SchemasFor(IReadOnlyCollection<string> schemas, IEnumerable<string> databases)
    {
        var configured = databases.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = new List<string>();
        // One configured entry may hold several schemas, and empty pieces are dropped, so "a,,b"
        // gives two entries.
        foreach (var entry in schemas.SelectMany(SplitEntry))
        {
            // The length check requires at least one character after the dot, so an entry "sales."
            // keeps its prefix and is used as it stands.
            var match = configured.Where(s => entry.Length > s.Length + 1 && entry.StartsWith(s + ".", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Length)
                .FirstOrDefault();
            // For databases "sales" and "sales_archive", the entry "sales_archive.x" becomes "x",
            // not "_archive.x".
            result.Add(match is null ? entry : entry[(match.Length + 1)..]);
        }
        return result;
    }

    private static IEnumerable<string> SplitEntry(string entry)
        => entry.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool TryInject(string query, IReadOnlyCollection<string> schemas, out string scoped)
    {
        scoped = query;
        // With no schemas, or a query without the v_catalog filter, the query is returned
        // unchanged and unscoped.
        if (schemas.Count == 0 || !SystemSchemaFilter.IsMatch(query))
        {
            return false;
        }

        // Literals are compared after lower-casing, so "Sales" and "sales" collapse into one
        // entry.
        var list = string.Join(", ", schemas.Select(ToLiteral).Distinct(StringComparer.Ordinal));
        scoped = SystemSchemaFilter.Replace(query,
            m => $"({m.Value} AND LOWER({m.Groups["expr"].Value}) IN ({list}))");
        return true;
    }

    // Lower-cases the name and quotes it for the SQL literal.
    // A backslash is rejected here so the literal can never be closed early.
    private static string ToLiteral(string schema)
    {
        if (schema.Contains('\\'))
        {
            throw new InvalidOperationException($"Schema name '{schema}' contains a backslash and cannot be used as a scan scope");
        }
        // Single quotes are doubled, so a name like o'brien becomes 'o''brien'.
        return "'" + schema.ToLowerInvariant().Replace("'", "''") + "'";
    }
}
