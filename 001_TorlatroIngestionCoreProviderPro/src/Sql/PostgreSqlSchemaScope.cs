/*
 * Confines PostgreSQL discovery queries to a list of schemas. Each system-schema exclusion found
 * gets an extra inclusion test, and the method fails when nothing was rewritten even though the
 * query reads schema columns.
 */
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Rewrites PostgreSQL system-discovery queries to return only the selected schemas.
/// </summary>
public static class PostgreSqlSchemaScope
{
    private const string Dialect = "PostgreSQL";

    /// <summary>Node-matching anchor: the exclusion filter of the node extraction queries.</summary>
    private static readonly Regex SystemSchemaFilter = TenantPattern.Compile(
        @"(?<expr>\b[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)?)\s+NOT\s+IN\s*\((?=[^)]*'pg_catalog')[^)]*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SchemaColumnReference = TenantPattern.Compile(
        @"nspname|schemaname|table_schema",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Inject(string query, IReadOnlyList<string> schemas)
    {
        // An empty selection means no scoping, and the query is returned unchanged.
        if (schemas.Count == 0)
            return query;

        // Literals keep their case, so matching against catalog names is case-sensitive.
        // Duplicates are removed after quoting.
        var list = string.Join(", ", schemas.Select(ToLiteral).Distinct(StringComparer.Ordinal));

        (string result, int applied) = QualifiedSchemaScope.Inject(
            query,
            SystemSchemaFilter,
            m => $"({m.Value} AND {m.Groups["expr"].Value} IN ({list}))");

        // A query that names nspname, schemaname or table_schema but had no anchor to rewrite
        // would run unscoped, so it throws instead.
        if (applied == 0 && SchemaColumnReference.IsMatch(query))
            throw new SchemaScopeNotAppliedException(Dialect);

        return result;
    }

    private static string ToLiteral(string schema)
    {
        if (schema.Contains('\\'))
            throw new ArgumentException($"Schema name '{schema}' contains a backslash and cannot be used as a scan scope", nameof(schema));

        // Embedded quotes are doubled. For example, O'Hara becomes 'O''Hara'.
        return "'" + schema.Replace("'", "''") + "'";
    }
}
