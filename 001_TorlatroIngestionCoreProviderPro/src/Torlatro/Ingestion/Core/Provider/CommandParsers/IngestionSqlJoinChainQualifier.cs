using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.CommandParsers;

internal static partial class IngestionSqlJoinChainQualifier
{
    /// <summary>
    /// Matches, at the current position, an optional alias followed by a comma and the next
    /// table reference (captured as <c>ref</c>). Table-valued constructs such as LATERAL, TABLE,
    /// THE and UNNEST are skipped, and function calls are rejected unless the parenthesis
    /// opens a table hint list.
    /// </summary>
    [GeneratedRegex(@"\G(?:\s+(?:AS\s+)?(?:[A-Za-z_][\w$#]*|""[^""]+""))?\s*,\s*(?!(?:LATERAL|TABLE|THE|UNNEST)\s*\()(?<ref>(?>(?:[A-Za-z_][\w$#]*(?:-[\w$#]+)+(?=\s*\.)|(?:\[[^\]]+\]|""[^""]+""|`[^`]+`|[A-Za-z_][\w$#]*))(?:\s*\.\s*(?:\[[^\]]+\]|""[^""]+""|`[^`]+`|[A-Za-z_][\w$#]*)){0,2}))(?!\s*\((?!\s*(?:NOLOCK|READUNCOMMITTED|READCOMMITTED|REPEATABLEREAD|SERIALIZABLE|UPDLOCK|HOLDLOCK|ROWLOCK|PAGLOCK|TABLOCKX?|XLOCK|NOWAIT|READPAST|INDEX)\b))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex TableReferenceRegex();
}
