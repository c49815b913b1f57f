using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public static class SqlServerSchemaScope
{
    private const string Dialect = "SQL Server";

    // The system-schema NOT IN list on [name]; '[^)]*' also spans line breaks. The lookahead on
    // 'db_owner' keeps other NOT IN lists from being scoped.
    private static readonly Regex SystemSchemaFilter = TenantPattern.Compile("""
        (?<expr>\[name\])\s+NOT\s+IN\s*\((?=[^)]*'db_owner')[^)]*\)
        """, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Reference to the schema catalogue view, used to detect a query that could not be scoped.
    private static readonly Regex SchemaCatalogReference = TenantPattern.Compile(@"\[sys\]\.\[schemas\]|\bsys\.schemas\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Inject(string query, IReadOnlyList<string> schemas)
    {
        // An empty schema list means no scoping, and the query is returned unchanged.
        if (schemas.Count == 0)
        {
            return query;
        }

        // Literals are N-prefixed and quotes are doubled, so O'Brien becomes N'O''Brien';
        // duplicates are dropped after quoting.
        var list = string.Join(", ", schemas.Select(ToLiteral).Distinct(StringComparer.Ordinal));
        var (scoped, predicates) = QualifiedSchemaScope.Inject(
            query,
            SystemSchemaFilter,
            m => $"({m.Value} AND {m.Groups["expr"].Value} IN ({list}))");

        // A query that reads sys.schemas but got no predicate would list every schema, so it fails
        // instead of running unscoped.
        if (predicates == 0 && SchemaCatalogReference.IsMatch(query))
        {
            throw new SchemaScopeNotAppliedException(Dialect);
        }

        return scoped;
    }

    private static string ToLiteral(string schema)
    {
        return "N'" + schema.Replace("'", "''") + "'";
    }
}
