using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Narrows schemas from the form selector, which are database-qualified
/// (value = database + "." + schema, see <see cref="SqlOptionSources.ToSchemaOption"/>), to
/// the names evaluated against the executing connection. System-discovery queries read the
/// namespace catalogs of one database and know nothing about the others.
/// </summary>
public static class QualifiedSchemaScope
{
    /// <summary>
    /// A schema belongs to a database when its database-qualified form
    /// (<see cref="SqlOptionSources.ToSchemaOption"/>) is database + "." + schema. When several
    /// databases match, the longest prefix assigns the schema, so a database name containing the
    /// separator still scopes its own schemas rather than a shorter name's.
    /// </summary>
    public static IReadOnlyList<string> SchemasFor(
        IReadOnlyCollection<string> schemas,
        string database,
        IReadOnlyCollection<string> databases)
    {
        // The executing database is added to the candidates so its own schemas are attributed even
        // when it is not listed.
        var attributable = databases.Append(database).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var kept = new List<string>();

        foreach (var select in schemas.Select(static x => x.Trim()))
        {
            // The longest matching prefix wins: with databases "a" and "a.b", the value "a.b.s"
            // belongs to "a.b" with schema "s".
            var owner = attributable
                .Where(db => select.StartsWith(db + ".", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(static db => db.Length)
                .FirstOrDefault();

            // Values owned by another database or by none are dropped, and the database prefix and
            // dot are removed from kept ones.
            if (owner is not null && owner.Equals(database, StringComparison.OrdinalIgnoreCase))
                kept.Add(select[(owner.Length + 1)..]);
        }

        return kept;
    }

    /// <summary>
    /// Rewrites every match of an owner's filter anchor and counts the rewrites. Zero
    /// applications means the query does not have the shape its owner promises.
    /// </summary>
    public static (string Query, int Applied) Inject(string query, Regex anchor, Func<Match, string> replacement)
    {
        var applied = 0;
        // Counting happens inside the evaluator, so applied is the number of matches actually
        // replaced.
        var result = anchor.Replace(query, m =>
        {
            applied++;

            return replacement(m);
        });

        return (result, applied);
    }
}
