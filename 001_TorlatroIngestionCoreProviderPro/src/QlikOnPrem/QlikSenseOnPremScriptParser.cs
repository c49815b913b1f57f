/*
 * Extracts lineage facts from a Qlik Sense load script: named sections, variable values, file and
 * SQL sources, STORE targets, resident loads, and the sources that feed each table and each stored
 * file. The simpler parsers mostly run regexes over lines whose whole-line `//` comments are
 * removed. BlankComments, BlankWalkComments and SplitStatements share a character scanner driven
 * by StatementTracker. They blank comments without changing the text's length, so offsets still
 * line up, and then cut the text at semicolons that sit outside quotes. Walk sends each statement
 * in turn to FeedWalk.Step and then calls Finish. FeedWalk tracks variables, control blocks,
 * recorded SUB bodies that are replayed at CALL, pending preceding loads and per-table feeds, and
 * it gates any feature whose effect it cannot follow. SQL table extraction, file-spec stripping
 * and unresolved-variable checks come from QlikSenseOnPremLineage.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Pure parsing helpers for a Qlik Sense load script read from <c>HubCacheScript</c>.
/// Kept separate from the provider so the parsing logic unit-tests without a
/// MongoDB connection.
/// </summary>
internal static class QlikSenseOnPremScriptParser
{
    // Bounded so self-referential assignments cannot loop.
    private const int MaxVariablePasses = 5;

    // Parameter-less callees are replayed in place; depth and total replayed pieces are capped.
    internal const int MaxCallDepth = 8;
    /// <summary>
    /// Each CALL adds its body's piece count to one running total that is never reduced, so this
    /// caps all replay work in a single walk, not just one call.
    /// </summary>
    internal const int MaxReplayedPieces = 20000;

    /// <summary>
    /// Splits the script into sections; the text after a marker, up to the line break, is the
    /// section's name.
    /// </summary>
    private const string TabMarker = "///$tab ";
    /// <summary>
    /// The connection name may be bracketed, single- or double-quoted, or a bare token that ends at
    /// whitespace or a semicolon; callers Unwrap the captured group.
    /// </summary>
    private static readonly Regex LibConnectPattern = new(
            @"\bLIB\s+CONNECT\s+TO\s+(?<name>\[[^\]]+\]|'[^']+'|""[^""]+""|[^\s;]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LibPathPattern = new(
        @"lib://(?<name>[^/\]'"";)]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Multiline lets `^` anchor at every line, so only an assignment that starts its own line
    /// matches; the value stops at the first semicolon, even one inside quotes.
    /// </summary>
    private static readonly Regex VariableAssignment = new(
        @"^\s*(?:SET|LET)\s+(?<name>[A-Za-z_]\w*)\s*=\s*(?<value>[^;]*);",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// <summary>
    /// The name may not contain `$`, `(` or `)`, so only innermost references match: in `$(A$(B))`
    /// only `$(B)` is replaced on a pass, and the outer reference resolves on a later pass.
    /// </summary>
    private static readonly Regex VariableReference = new(
        @"\$\((?<name>[^)$(]*)\)",
        RegexOptions.CultureInvariant);

    // A file-path-shaped token: a library path, or a bracketed or UNC path.
    private static readonly Regex FilePathReference = new(
        @"(?:lib://[^\s;\]'""]+|\[[^\]]*[/\\][^\]]*\]|\\\\[^\s;\]'""]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both the `* FROM` part and the table name are optional, so a STORE that names no table still
    /// yields a path, with an empty table after Unwrap.
    /// </summary>
    private static readonly Regex StorePattern = new(
        @"\bSTORE\s+(?:\*\s+FROM\s+)?(?<table>\[[^\]]+\]|""[^""]+""|[A-Za-z_$#][\w$#]*)?\s*INTO\s+(?<path>\[[^\]]+\]|'[^']+'|""[^""]+""|[^\s;]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Without Singleline, `rest` runs only to the end of the line; on collapsed statements it
    /// covers the whole remainder.
    /// </summary>
    private static readonly Regex TableLabelPattern = new(
        @"^\s*(?<name>\[[^\]]+\]|""[^""]+""|[A-Za-z_$#][\w$#.\-]*)\s*:\s*(?<rest>.*)$",
        RegexOptions.CultureInvariant);

    // Words that start a physical load or source statement. A label followed by anything else
    // (a URL, a script comment) is not a table label.
    private static readonly Regex StatementStartPattern = new(
        @"^(NOCONCATENATE|CONCATENATE|ADD|REPLACE|BUFFER|CROSSTABLE|HIERARCHY|MAPPING|GENERIC|SEMANTIC|FIRST|LOAD|SQL|SELECT)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The resident table name may be bracketed or quoted, or a bare token that ends at whitespace,
    /// a semicolon or a parenthesis.
    /// </summary>
    private static readonly Regex ResidentClause = new(
        @"\bRESIDENT\s+(?<name>\[[^\]]+\]|""[^""]+""|'[^']+'|[^\s;()]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A statement matching none of these words has no source of its own and is treated as a
    /// preceding load; SQL and SELECT count only when they open the statement.
    /// </summary>
    private static readonly Regex SourceClause = new(
        @"\b(?:FROM|RESIDENT|INLINE|AUTOGENERATE|FROM_FIELD)\b|^\s*(?:SQL|SELECT)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The first LOAD or SELECT divides a statement into its prefix (labels, CONCATENATE, JOIN and
    /// other prefix words) and the load itself.
    /// </summary>
    private static readonly Regex LoadKeyword = new(
        @"\b(?:LOAD|SELECT)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches `CONCATENATE (Name)` or `JOIN (Name)`, which name an existing target table
    /// explicitly instead of taking the label.
    /// </summary>
    private static readonly Regex ExplicitTargetPattern = new(
        @"\b(?:CONCATENATE|JOIN)\s*\(\s*(?<name>\[[^\]]+\]|""[^""]+""|'[^']+'|[^\s()]+)\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used to collapse every run of whitespace, including line breaks, into one space before
    /// statements are classified.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Broader than StatementStartPattern: it also admits JOIN, KEEP, SAMPLE and INTERVALMATCH
    /// forms, so a statement that changes an existing table still counts as a load.
    /// </summary>
    private static readonly Regex LoadStatementStart = new(
        @"^(?:NOCONCATENATE|CONCATENATE|ADD|REPLACE|BUFFER|CROSSTABLE|HIERARCHY|HIERARCHYBELONGSTO|INTERVALMATCH|MAPPING|GENERIC|SEMANTIC|FIRST|SAMPLE|LEFT|RIGHT|INNER|OUTER|JOIN|KEEP|LOAD|SQL|SELECT)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A control line that ends on its own physical line.
    private static readonly Regex ControlLine = new(
        @"^\s*(?:IF|ELSEIF|ELSE|END\s*IF|FOR|NEXT|DO|LOOP|SUB|END\s*SUB|SWITCH|CASE|DEFAULT|END\s*SWITCH)\b[^\n]*\n",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches every CONNECT form, with or without a provider word and the 32 or 64 suffix; callers
    /// check LIB CONNECT first because this pattern matches it too.
    /// </summary>
    private static readonly Regex AnyConnectStatement = new(
        @"^(?:(?:LIB|ODBC|OLEDB|CUSTOM)\s+)?CONNECT(?:32|64)?\s+TO\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// `kind` separates table operations from field operations; the walk only follows the table
    /// ones, and `rest` holds the name list.
    /// </summary>
    private static readonly Regex DropOrRenameStatement = new(
        @"^(?<verb>DROP|RENAME)\s+(?<kind>TABLES?|FIELDS?)\b\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// One `A TO B` item of a RENAME TABLE list, each side bracketed, quoted or bare.
    /// </summary>
    private static readonly Regex RenamePair = new(
        @"^(?<from>\[[^\]]+\]|""[^""]+""|'[^']+'|[^\s\[\]""']+)\s+TO\s+(?<to>\[[^\]]+\]|""[^""]+""|'[^']+'|[^\s\[\]""']+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A field list before FROM is optional; the path is lazy, so a trailing parenthesised format
    /// spec such as `(qvd)` is left out of it.
    /// </summary>
    private static readonly Regex WalkStoreStatement = new(
        @"^STORE\s+(?:(?<fields>.+?)\s+FROM\s+)?(?<table>\[[^\]]+\]|""[^""]+""|'[^']+'|[^\s\[\]""']+)\s+INTO\s+(?<path>\[[^\]]+\]|'[^']+'|""[^""]+""|[^\s;]+?)\s*(?:\([^()]*\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the STORE keyword is tested here, so a STORE that WalkStoreStatement cannot read still
    /// goes to AddStore and is reported as unreadable.
    /// </summary>
    private static readonly Regex StoreStatement = new(
        @"^STORE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// CONCATENATE or JOIN with no parenthesised name; the walk then applies the load to the last
    /// fresh table.
    /// </summary>
    private static readonly Regex ImplicitTargetPattern = new(
        @"\b(?:CONCATENATE|JOIN)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The path may be empty inside its delimiters; callers strip the file spec and check for
    /// unresolved variables afterwards.
    /// </summary>
    private static readonly Regex FromFile = new(
        @"\bFROM\s+(?<path>\[[^\]]*\]|'[^']*'|""[^""]*""|[^\s;]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a single-quoted literal map name is captured, so a map named through an expression is
    /// not recorded as a read.
    /// </summary>
    private static readonly Regex ApplyMapReference = new(
        @"\bApplyMap\s*\(\s*'(?<name>[^']+)'\s*,",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored to the whole collapsed statement; dotted names are accepted and the value runs to
    /// the end.
    /// </summary>
    private static readonly Regex AssignmentStatement = new(
        @"^(?<kind>SET|LET)\s+(?<name>[A-Za-z_][\w.]*)\s*=\s*(?<value>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Covers an assignment that trails a control keyword on the same line (`IF Diagnostic=1
    // THEN set ErrorMode=0;`).
    private static readonly Regex AssignmentAnywhere = new(
        @"\b(?:SET|LET)\s+(?<name>[A-Za-z_][\w.]*)\s*=",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Singleline lets `rest` span the line breaks that remain in a statement that has not been
    /// collapsed.
    /// </summary>
    private static readonly Regex LeadingControl = new(
        @"^(?<keyword>END\s*IF|END\s*SUB|END\s*SWITCH|ELSEIF|ELSE|IF|FOR|NEXT|DO|LOOP|SUB|SWITCH|CASE|DEFAULT)\b(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parameters are optional; a parenthesised list must contain no nested parentheses, or the
    /// definition does not match.
    /// </summary>
    private static readonly Regex SubDefinition = new(
        @"^SUB\s+(?<name>[A-Za-z_][\w.]*)\s*(?:\((?<parameters>[^()]*)\))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Arguments are taken as everything between the first `(` and the final `)`; SplitArguments
    /// later checks that quotes and parentheses balance.
    /// </summary>
    private static readonly Regex CallTarget = new(
        @"^(?<name>[A-Za-z_][\w.]*)\s*(?:\((?<arguments>.*)\))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used only while a CALL is being replayed, to stop the body early; `rest` shows whether a
    /// WHEN or UNLESS condition follows.
    /// </summary>
    private static readonly Regex ExitSubStatement = new(
        @"^EXIT\s+SUB\b(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// A valid variable or parameter name: a letter or underscore, then word characters or dots.
    /// </summary>
    private static readonly Regex VariableName = new(
        @"^[A-Za-z_][\w.]*$",
        RegexOptions.CultureInvariant);

    // `END SUB` shares a piece with the last statement when no terminator follows it.
    private static readonly Regex EndSubLine = new(
        @"\n\s*END\s*SUB\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// EXIT SCRIPT ends the walk and CALL starts a replay; `rest` holds the condition or the call
    /// target.
    /// </summary>
    private static readonly Regex ExitOrCallStatement = new(
        @"^(?<verb>EXIT\s+SCRIPT|CALL)\b(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Statements that neither create nor change a table.
    private static readonly Regex HarmlessStatement = new(
        @"^(?:TRACE|SLEEP|QUALIFY|UNQUALIFY|SECTION\s+APPLICATION|TAG|UNTAG|COMMENT|FORCE|SEARCH|ALIAS|NULLASVALUE|NULLASNULL|DECLARE|DERIVE|DISCONNECT|MAP|UNMAP|LOOSEN|EXIT\s+(?:FOR|DO|SUB))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits a load prefix into words; quote-blanked text is passed in, so separators inside
    /// quoted names do not cut words.
    /// </summary>
    private static readonly char[] WordSeparators = [' ', '(', ')', ',', ':', ';'];

    /// <summary>
    /// First words that make a statement end at its line break, in addition to its semicolon; ENDIF
    /// and ENDSUB cover the spellings written without a space.
    /// </summary>
    private static readonly HashSet<string> ControlWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "ELSEIF", "ELSE", "END", "ENDIF", "FOR", "NEXT", "DO", "LOOP", "SUB", "ENDSUB", "SWITCH", "CASE", "DEFAULT",
    };

    // First words an unclassified statement is reported under by name.
    private static readonly HashSet<string> ShapeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "BINARY", "BUFFER", "CALL", "CONCATENATE", "CROSSTABLE", "DROP", "END", "EXECUTE", "FIRST",
        "FOR", "GENERIC", "HIERARCHY", "IF", "INNER", "INTERVALMATCH", "JOIN", "KEEP", "LEFT", "LOAD",
        "MAPPING", "NOCONCATENATE", "OUTER", "RENAME", "REPLACE", "RIGHT", "SAMPLE", "SELECT", "SEMANTIC",
        "SQL", "STORE", "UNLESS", "WHEN",
    };

    internal static List<QlikScriptSection> ParseScriptSections(string script, string appId)
    {
        // Null or empty input yields no sections; whitespace-only input falls through and is
        // dropped by the emptiness check below.
        if (string.IsNullOrEmpty(script))
            return [];

        var sections = new List<QlikScriptSection>();
        // For example `A\n///$tab Main\nB` splits into `A\n` and `Main\nB`: an unnamed first
        // section holding `A\n`, then a section named `Main` holding `B`.
        var parts = script.Split(TabMarker, StringSplitOptions.None);

        // The text before the first marker is the main section. A script that never carries a
        // marker is one section with no name.
        var mainLess = script.StartsWith(TabMarker, StringComparison.Ordinal);

        for (var i = 0; i < parts.Length; i++)
        {
            // When the script opens with a marker, `parts[0]` is the empty text before it and is
            // skipped.
            if (i == 0 && mainLess)
                continue;

            var part = parts[i];
            string? name = null;
            var text = part;

            if (i > 0 || mainLess)
            {
                var newline = part.IndexOf('\n');
                // The name is the first line of the part with a trailing CR removed; a part with
                // no line break is all name and has empty text.
                name = (newline < 0 ? part : part[..newline]).TrimEnd('\r');
                text = newline < 0 ? "" : part[(newline + 1)..];
            }

            // Only a part with neither a name nor any text is dropped; a named but empty section
            // is kept.
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(name))
                continue;

            // Index is taken from the count of sections already added, so indices stay contiguous
            // after a part is skipped.
            sections.Add(new QlikScriptSection
            {
                AppId = appId,
                Index = sections.Count,
                Name = name,
                Text = text,
                LineCount = text.Length == 0 ? 0 : text.Count(c => c == '\n') + 1,
            });
        }

        return sections;
    }

    internal static string? ExpandVariables(string? script, IReadOnlyDictionary<string, string> variables)
    {
        // Returns the input unchanged when there is nothing to expand or no variables; name lookup
        // uses the comparer of the caller's dictionary.
        if (string.IsNullOrEmpty(script) || variables.Count == 0)
            return script;

        var expanded = script;

        for (var pass = 0; pass < MaxVariablePasses; pass++)
        {
            // Every reference whose trimmed name is known is replaced in one pass, and an unknown
            // name is kept as written. For example, with {A:`$(B)`, B:`x`}, `$(A)` becomes `$(B)`
            // on pass one and `x` on pass two, and pass three changes nothing and stops.
            var next = VariableReference.Replace(
                expanded,
                m => variables.TryGetValue(m.Groups["name"].Value.Trim(), out var value) && value != null
                    ? value
                    : m.Value);

            if (string.Equals(next, expanded, StringComparison.Ordinal))
                break;

            expanded = next;
        }

        return expanded;
    }

    // A pinned name is never re-bound by the script's own assignments.
    internal static Dictionary<string, string> CollectScriptVariables(string script, IReadOnlyDictionary<string, string>? pinned = null)
    {
        // Later assignments overwrite earlier ones case-insensitively; a rejected value leaves any
        // earlier accepted value for the same name in place.
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(script))
            return variables;

        // Only lines that start with `//` are removed; block comments and trailing `//` text stay
        // in the text the pattern searches.
        var uncomment = string.Join("\n", script.Split('\n', StringSplitOptions.None).Select(StripComment));
        // Copied with a case-insensitive comparer so a pinned name blocks the script's assignment
        // whatever its case.
        var floor = pinned != null && pinned.Count > 0
            ? new Dictionary<string, string>(pinned, StringComparer.OrdinalIgnoreCase)
            : null;

        foreach (Match assignment in VariableAssignment.Matches(uncomment))
        {
            var name = assignment.Groups["name"].Value.Trim();

            if (floor?.ContainsKey(name) == true)
                continue;

            var rawValue = assignment.Groups["value"].Value.Trim();

            // Resolved against the pinned map; a value still holding a reference or an
            // expression is not accepted below.
            var value = (floor != null ? ExpandVariables(rawValue, floor) ?? rawValue : rawValue)
                .Trim('\'', '"').Trim();

            if (value.Length > 0 && !value.Contains('(') && !value.Contains('$'))
                variables[name] = value;
        }

        return variables;
    }

    /// <summary>
    /// Parses a <c>Variable=Value</c> pin set. Entries are separated by <c>;</c> or new lines; a
    /// value may be wrapped in single or double quotes. An entry that repeats a pinned name,
    /// carries an invalid name, an empty value or a variable reference is dropped and counted.
    /// </summary>
    internal static Dictionary<string, string> ParsePinnedVariables(string? setting, out int ignored)
    {
        // Keys keep the case they were given, but duplicates are checked case-insensitively, so
        // `A=1; a=2` keeps `A` and counts one entry ignored.
        var pinned = new Dictionary<string, string>(StringComparer.Ordinal);
        ignored = 0;

        if (string.IsNullOrWhiteSpace(setting))
            return pinned;

        // The split on `;` comes before quote removal, so a quoted value cannot contain a
        // semicolon.
        foreach (var raw in setting.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = raw.IndexOf('=');
            // An entry with no `=`, or one that starts with it, gets an empty name, which fails
            // VariableName and is counted as ignored.
            var name = equals > 0 ? raw[..equals].Trim() : "";
            var value = equals > 0 ? raw[(equals + 1)..].Trim() : "";

            // Exactly one matching pair of surrounding quotes is removed; a value like `'x"` keeps
            // its quotes.
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0])
                value = value[1..^1].Trim();

            if (!VariableName.IsMatch(name) || value.Length == 0 || value.Contains("$(", StringComparison.Ordinal)
                || pinned.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
            {
                ignored++;
                continue;
            }

            pinned[name] = value;
        }

        return pinned;
    }

    internal static List<QlikScriptFileSource> ParseFileReads(string? script)
    {
        var sources = new List<QlikScriptFileSource>();
        if (string.IsNullOrWhiteSpace(script))
            return sources;

        var noComments = string.Join("\n", script.Split('\n', StringSplitOptions.None).Select(StripComment));
        var seenRaw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in FilePathReference.Matches(noComments))
        {
            var path = Unwrap(match.Value);
            // Only a library path in a FROM position counts as a read.
            if (!path.StartsWith("lib://", StringComparison.OrdinalIgnoreCase) || !InFromPosition(noComments, match.Index))
                continue;

            var library = LibPathPattern.Match(path);
            // The dedup key is the whole path, so two different files in the same library both
            // appear.
            if (!library.Success || !seenRaw.Add(path))
                continue;

            sources.Add(new QlikScriptFileSource(Unwrap(library.Groups["name"].Value), path));
        }

        return sources;
    }

    private static bool InFromPosition(string text, int at)
    {
        var before = text[..at].TrimEnd();
        if (before.EndsWith('\'') || before.EndsWith('"'))
            before = before[..^1].TrimEnd();

        // FROM must be a whole word: `XFROM` fails because the character before it is a letter.
        return before.EndsWith("FROM", StringComparison.OrdinalIgnoreCase)
            && (before.Length == 4 || !char.IsLetterOrDigit(before[^5]) && before[^5] != '_');
    }

    internal static List<QlikScriptFileSource> ParseFileSources(string? script)
    {
        var fileSources = new List<QlikScriptFileSource>();

        if (string.IsNullOrWhiteSpace(script))
            return fileSources;

        var noComments = string.Join("\n", script.Split('\n', StringSplitOptions.None).Select(StripComment));
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in FilePathReference.Matches(noComments))
        {
            var path = Unwrap(match.Value);
            if (string.IsNullOrWhiteSpace(path) || !seenPaths.Add(path))
                continue;

            var library = LibPathPattern.Match(path);
            fileSources.Add(new QlikScriptFileSource(library.Success ? Unwrap(library.Groups["name"].Value) : null,
                path));
        }

        return fileSources;
    }

    internal static List<QlikScriptSqlSource> ParseSqlSources(string script)
    {
        // Works line by line; each table needs both a database and a table name, and each
        // connection, reference, database and table combination is reported once.
        var sources = new List<QlikScriptSqlSource>();

        if (string.IsNullOrWhiteSpace(script))
            return sources;

        string? libConnection = null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var rawLines = script.Split('\n', StringSplitOptions.None);
        var lines = rawLines.Select(StripComment).ToArray();
        // Table references are found statement by statement but assigned to physical lines, so
        // this loop can pair each one with the connection in force on its line.
        var tablesByLine = TablesByLine(lines);

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // LIB CONNECT is tested before the generic connect pattern, which would also match it.
            // The line is then skipped, so a table on the same line is not read.
            var libConnectMatch = LibConnectPattern.Match(line);
            if (libConnectMatch.Success)
            {
                libConnection = Unwrap(libConnectMatch.Groups["name"].Value);
                continue;
            }

            // Any other CONNECT, or a bare DISCONNECT, ends the library connection; later tables
            // are reported with a null connection.
            if (AnyConnectStatement.IsMatch(line) || IsDisconnect(line))
            {
                libConnection = null;
                continue;
            }

            foreach (var (tableRef, database, table) in tablesByLine[index])
            {
                if (database == null || table == null)
                    continue;

                if (seen.Add($"{libConnection}|{tableRef}|{database}|{table}"))
                {
                    sources.Add(new QlikScriptSqlSource(libConnection, tableRef, database, table!));
                }
            }
        }

        return sources;
    }

    // Table references resolved to physical tables, grouped by the physical line that holds
    // them. References found per statement are kept; references found per line are kept only
    // where they fall on a table keyword of a statement that reads rows and do not name one of
    // that statement's CTEs.
    private static List<(string TableRef, string? Database, string? Table)>[] TablesByLine(string[] lines)
    {
        // Works in two passes: every reference found in a whole statement, then references found
        // line by line that the statement pass did not rule out. Offsets are converted between the
        // joined text and lines through lineStarts.
        var byLine = new List<(string TableRef, string? Database, string? Table)>[lines.Length];
        var lineStarts = new int[lines.Length];

        for (var line = 0; line < lines.Length; line++)
        {
            byLine[line] = [];
            // Each line adds its length plus one for the `\n` used in the join below, so lines
            // `ab` and `c` start at 0 and 3.
            lineStarts[line] = line == 0 ? 0 : lineStarts[line - 1] + lines[line - 1].Length + 1;
        }

        var segments = new List<(int Start, bool NoRows, HashSet<int> Caps, HashSet<string> Resident)>();
        var position = 0;

        // SplitStatements keeps the text length and drops one semicolon per statement, which is
        // why `position` advances by the statement length plus one.
        foreach (var statement in SplitStatements(string.Join('\n', lines)))
        {
            // A statement that reads no rows gets an empty keyword set and no CTE names, so the
            // line pass below keeps nothing from it.
            var noRows = QlikSenseOnPremLineage.ReadsNoRows(statement);
            var start = position;

            segments.Add((
                start,
                noRows,
                noRows
                    ? new HashSet<int>()
                    : QlikSenseOnPremLineage.TableKeywordsOf(statement).Select(i => start + i).ToHashSet(),
                noRows ? [] : QlikSenseOnPremLineage.CteNamesOf(statement)));

            // References found across the whole statement are added unfiltered, placed on the line
            // that holds their offset.
            foreach (var (offset, _, tableRef, database, table) in QlikSenseOnPremLineage.TableReferencesOf(statement))
                AddTable(Line(start + offset), tableRef, database, table);

            position += statement.Length + 1;
        }

        // A segment's start is ascending, and binary search finds the one covering a position.
        var segmentStarts = segments.Select(s => s.Start).ToArray();

        for (var line = 0; line < lines.Length; line++)
        {
            foreach (var (_, lineOffset, tableRef, database, table) in QlikSenseOnPremLineage.TableReferencesOf(lines[line]))
            {
                var at = lineStarts[line] + lineOffset;
                // Finds the statement covering this absolute offset; a reference before the first
                // statement start is dropped.
                var index = SegmentAt(segmentStarts, at);
                if (index < 0)
                    continue;

                var segment = segments[index];
                // The reference must sit at an offset that the covering statement's
                // TableKeywordsOf reported; anything else on the line is ignored.
                if (segment.NoRows || !segment.Caps.Contains(at))
                    continue;

                // A bare name that is one of the statement's CTEs is not a physical table.
                if (database == null && segment.Resident.Contains(table))
                    continue;

                AddTable(line, tableRef, database, table);
            }
        }

        return byLine;

        // Maps an absolute offset to its line with the same binary search used for statements.
        int Line(int at) => SegmentAt(lineStarts, at);

        void AddTable(int line, string tableRef, string? database, string? table)
        {
            var detected = (TableRef: tableRef, Database: database, Table: table);

            // The tuple comparison keeps one copy per line when both passes find the same
            // reference.
            if (!byLine[line].Contains(detected))
                byLine[line].Add(detected);
        }
    }

    // The index of the last entry at or before the position, or -1 when it precedes them all.
    internal static int SegmentAt(int[] ascending, int at)
    {
        // For [0, 3, 7]: an offset of 5 is not found, and BinarySearch returns ~2, which gives
        // index 1. An offset of 7 gives 2. An offset of -1 gives -1. The array must be sorted
        // ascending.
        var index = Array.BinarySearch(ascending, at);

        return index < 0 ? ~index - 1 : index;
    }

    internal static List<QlikScriptStoreTarget> ParseStoreTargets(string script)
    {
        var targets = new List<QlikScriptStoreTarget>();

        if (string.IsNullOrWhiteSpace(script))
            return targets;

        // Only whole-line `//` comments are removed before the search, so a STORE in a block
        // comment still matches.
        var noComments = string.Join("\n", script.Split('\n', StringSplitOptions.None).Select(StripComment));

        foreach (Match match in StorePattern.Matches(noComments))
        {
            // StripFileSpec removes the format spec after unwrapping; an empty path is skipped,
            // but an empty table name is kept.
            var path = QlikSenseOnPremLineage.StripFileSpec(Unwrap(match.Groups["path"].Value));
            if (!string.IsNullOrWhiteSpace(path))
                targets.Add(new QlikScriptStoreTarget(Unwrap(match.Groups["table"].Value), path));
        }

        return targets;
    }

    // The resident loads a script makes, in statement order, by the label they go under. A load
    // with no label is dropped rather than guessed at.
    internal static List<QlikScriptResidentLoad> ParseResidentLoads(string script)
    {
        // Each table and resident pair is reported once, in order of first appearance.
        var loads = new List<QlikScriptResidentLoad>();

        if (string.IsNullOrWhiteSpace(script))
            return loads;

        var seen = new HashSet<(string Table, string Resident)>();
        // The label of a preceding load that has no source of its own, waiting for the load that
        // supplies the source.
        string? carried = null;

        foreach (var raw in SplitStatements(script))
        {
            // Leading control lines are stripped so a load inside an IF or FOR body is read.
            var statement = raw.TrimStart();

            // Peels one control line after another off the front; ControlLine needs a trailing
            // line break, so `IF x THEN LOAD ...` on one line is not peeled and is then skipped as
            // a non-load.
            for (var control = ControlLine.Match(statement);
                 control.Success && control.Index == 0;
                 control = ControlLine.Match(statement))
            {
                statement = statement[control.Length..].TrimStart();
            }

            var collapsed = Whitespace.Replace(statement, " ").Trim();
            if (collapsed.Length == 0)
            {
                // An empty statement breaks a preceding-load chain.
                carried = null;
                continue;
            }

            var (label, body) = SplitLabel(collapsed);
            // The statement's own label wins over a carried one, and the carry is cleared so it
            // reaches only the next statement.
            var own = label ?? carried;
            carried = null;

            // A statement that is not a load drops the carried label, because the carry was
            // already cleared.
            if (!LoadStatementStart.IsMatch(body))
                continue;

            if (!SourceClause.IsMatch(body))
            {
                // A preceding load with no source of its own carries its label to the next one.
                carried = own;
                continue;
            }

            var resident = ResidentClause.Match(body);
            // A load with a source other than RESIDENT uses up the carried label and records
            // nothing.
            if (!resident.Success)
                continue;

            var keyword = LoadKeyword.Match(body);
            // Only the prefix before the first LOAD or SELECT is searched for a target, so
            // CONCATENATE in a field expression is not taken as one.
            var loadClause = keyword.Success ? body[..keyword.Index] : body;
            // A LOAD's explicit CONCATENATE or JOIN names its own target.
            var explicitTarget = ExplicitTargetPattern.Match(loadClause);
            var table = explicitTarget.Success ? Unwrap(explicitTarget.Groups["name"].Value) : own;
            var residentName = Unwrap(resident.Groups["name"].Value);

            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(residentName))
                continue;

            // A pair already seen is skipped, so the list reflects first appearance.
            if (seen.Add((table, residentName)))
                loads.Add(new QlikScriptResidentLoad(table, residentName));
        }

        return loads;
    }

    /// <summary>
    /// Lines reach here already trimmed, so `DISCONNECT ;` and `DISCONNECT;` match;
    /// `DISCONNECTED;`, or DISCONNECT with no semicolon, does not.
    /// </summary>
    private static bool IsDisconnect(string line) =>
        line.StartsWith("DISCONNECT", StringComparison.OrdinalIgnoreCase)
        && line[10..].TrimStart().StartsWith(';');

    // Reports whether a script includes another file anywhere, whether or not it resolves.
    internal static bool HasIncludeDirective(string? script) =>
        !string.IsNullOrEmpty(script) && IncludeDirectiveAnywhere.IsMatch(script);

    // ----- walked feeds -----

    internal static bool HasSectionAccess(string? script)
    {
        // Quick rejection: without the word `access` anywhere, no statement can be SECTION ACCESS.
        if (string.IsNullOrEmpty(script) || !script.Contains("access", StringComparison.OrdinalIgnoreCase))
            return false;

        // Comments blanked first: a `SECTION ACCESS` spelled out in a comment is text.
        foreach (var statement in BlankComments(script).Split(';'))
        {
            var body = statement.AsSpan().TrimStart();

            // Requires SECTION as a whole word followed by whitespace, then ACCESS as a whole
            // word, in any case and with any spacing, e.g. `Section   Access;`.
            if (!body.StartsWith("section", StringComparison.OrdinalIgnoreCase) || body.Length <= 7 || !char.IsWhiteSpace(body[7]))
                continue;

            var rest = body[7..].TrimStart();

            if (rest.StartsWith("access", StringComparison.OrdinalIgnoreCase) && (rest.Length == 6 || !char.IsLetterOrDigit(rest[6]) && rest[6] != '_'))
                return true;
        }

        return false;
    }

    // The text the walk read, up to where it stopped.
    internal static string LiveScript(string? script, IReadOnlyDictionary<string, string>? pinned = null)
    {
        // Whitespace-only text is returned as given, and null becomes empty.
        if (string.IsNullOrWhiteSpace(script))
            return script ?? "";

        // Returns the blanked script when the walk ran to the end, the blanked text up to where it
        // stopped, or the raw script when an unbalanced quote or comment in the read part made
        // blanking unreliable.
        _ = Walk(script, pinned, out var live);

        return live;
    }

    /// <summary>
    /// The same walk as LiveScript, with the live text discarded.
    /// </summary>
    internal static QlikScriptFeedAnalysis ParseStoredTableFeeds(string? script, IReadOnlyDictionary<string, string>? pinned = null) =>
        Walk(script, pinned, out _);

    private static QlikScriptFeedAnalysis Walk(string? script, IReadOnlyDictionary<string, string>? pinned, out string live)
    {
        var walk = new FeedWalk(pinned);
        // The raw text is the fallback, kept when an unbalanced quote or comment makes the blanked
        // text unreliable.
        live = script ?? "";

        if (string.IsNullOrWhiteSpace(script))
            return walk.Result;

        // A leading BOM would keep column-zero tokens from matching.
        script = script.TrimStart('\uFEFF');

        // An include found anywhere, even in a comment, gates the whole analysis before any
        // statement is read.
        if (IncludeDirectiveAnywhere.IsMatch(script))
            walk.Gate("include");

        // Blanked once for the whole script rather than per statement.
        var blanked = BlankWalkComments(script, out var unbalancedAt);

        // Blanked text replaces the raw text only when every quote and comment marker balanced.
        if (unbalancedAt < 0)
            live = blanked;

        // `consumed` tracks how far into the blanked text the walk has read: each statement plus
        // its semicolon, capped at the text length.
        var consumed = 0;
        var refuseLiveText = false;

        foreach (var raw in SplitStatements(blanked))
        {
            consumed = Math.Min(consumed + raw.Length + 1, blanked.Length);
            // Step returns false only for an unconditional EXIT SCRIPT outside any block,
            // including one reached inside a replayed SUB.
            if (!walk.Step(raw))
            {
                refuseLiveText = true;
                break;
            }
        }

        // An unbalanced spot after the point where the walk stopped does not matter and the text
        // is cut there; any other unbalanced spot gates the result and keeps the raw text.
        if (unbalancedAt >= 0 && !(refuseLiveText && unbalancedAt >= consumed))
            walk.GateText("unbalanced quote or comment");
        else if (refuseLiveText)
            live = blanked[..consumed];

        // Finish must run after the last statement: it closes open blocks, reports a dangling
        // preceding load and applies store refusals.
        walk.Finish();

        return walk.Result;
    }

    // The feature a prefix word of a load stands for, if the walk cannot follow it.
    private static string? PrefixFeature(string word) =>
        word.ToUpperInvariant() switch
        {
            "ADD" or "REPLACE" or "MERGE" or "ONLY" => "partial reload",
            "GENERIC" or "EXECUTE" or "HIERARCHY" or "EXTENSION" or "HIERARCHYBELONGSTO" or "INTERVALMATCH"
                or "CROSSTABLE" or "BINARY" => word.ToUpperInvariant(),
            "WHEN" or "UNLESS" => "WHEN/UNLESS",
            _ => null,
        };

    /// <summary>
    /// Blanks what <see cref="BlankComments"/> leaves for the walk: a <c>//</c> comment anywhere
    /// on a line (except after a colon, as in <c>lib://</c>), the text of a <c>TRACE</c>, and a
    /// whole <c>REM</c> statement up to its terminator.
    /// </summary>
    internal static string BlankWalkComments(string script) => BlankWalkComments(script, out _);

    /// <summary>
    /// As <see cref="BlankWalkComments(string)"/>, and reports the first quote that a line break
    /// cut off or a block comment marker left in the text — <c>-1</c> when there is none.
    /// </summary>
    internal static string BlankWalkComments(string script, out int unbalancedAt)
    {
        // Builds on BlankComments, which has already blanked block comments and line-start `//`;
        // this pass adds mid-line `//`, TRACE text and REM statements, again keeping every offset.
        var chars = BlankComments(script).ToCharArray();
        char? quote = null;
        var quoteStart = 0;

        var statement = new StatementTracker();

        unbalancedAt = -1;

        for (var i = 0; i < chars.Length; i++)
        {
            var ch = chars[i];

            if (quote != null)
            {
                // At a line break inside a quote, the quote is closed and its start reported
                // unless StatementTracker says the quote may span lines.
                if (ch == '\n' && !statement.QuoteRunsOn(chars, i, quote.Value))
                {
                    unbalancedAt = unbalancedAt < 0 ? quoteStart : unbalancedAt;
                    quote = null;
                    statement.LineBreak();

                    continue;
                }

                // Brackets close with `]` and quotes with the same character; everything inside a
                // quote is left unchanged.
                if (ch == (quote == '[' ? ']' : quote))
                    quote = null;

                continue;
            }

            if (ch == '\n')
            {
                statement.LineBreak();
                continue;
            }

            if (char.IsWhiteSpace(ch))
                continue;

            var next = i + 1 < chars.Length ? chars[i + 1] : '\0';

            // A '//' anywhere on the line, unless it follows a colon as in a library path.
            if (ch == '/' && next == '/' && (i == 0 || chars[i - 1] != ':'))
            {
                for (; i < chars.Length && chars[i] != '\n'; i++)
                    chars[i] = ' ';

                // Steps back so the loop's increment lands on the `\n`, which is then handled as a
                // line break.
                i--;

                continue;
            }

            // A block marker that BlankComments left, because it was glued to a word or had no
            // opener, is reported rather than blanked.
            if ((ch == '/' && next == '*' || ch == '*' && next == '/') && unbalancedAt < 0)
                unbalancedAt = i;

            if (statement.AtStart)
            {
                // Begin runs at the first character of each statement; it reads the first word and
                // whether a colon makes it a label.
                var word = statement.Begin(chars, i, out var isLabel);

                // TRACE keeps its keyword; its text is blanked up to the terminator.
                if (!isLabel && word.Equals("TRACE", StringComparison.OrdinalIgnoreCase))
                {
                    // TRACE keeps its keyword; the rest is blanked up to the semicolon, line
                    // breaks kept, so a quote in the message cannot open a quote: `TRACE it's;`
                    // becomes `TRACE     ;`.
                    for (i += word.Length; i < chars.Length && chars[i] != ';'; i++)
                        if (chars[i] != '\n')
                            chars[i] = ' ';

                    // Stepping back leaves the semicolon for the next iteration, where the switch
                    // calls Semicolon and ends the statement.
                    i--;
                    continue;
                }

                // REM comments everything up to its terminator, line breaks kept.
                if (!isLabel && word.Equals("REM", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike TRACE, the REM keyword itself is blanked too, since blanking starts
                    // at the statement's first character.
                    for (; i < chars.Length && chars[i] != ';'; i++)
                        if (chars[i] != '\n')
                            chars[i] = ' ';

                    i--;
                    continue;
                }
            }

            switch (ch)
            {
                case ';':
                    statement.Semicolon();
                    break;

                case '"' or '\'' or '[':
                    quote = ch;
                    quoteStart = i;
                    break;
            }
        }

        // A quote still open at the end takes the rest of the script with it.
        if (quote != null && unbalancedAt < 0)
            unbalancedAt = quoteStart;

        return new string(chars);
    }

    private static string WordAt(char[] chars, int start)
    {
        // Collects letters, digits and underscores; the result is empty when the start is not a
        // word character, as for `$(`.
        var end = start;

        while (end < chars.Length && (char.IsLetterOrDigit(chars[end]) || chars[end] == '_'))
            end++;

        return new string(chars, start, end - start);
    }

    // Quoted and bracketed text replaced by blanks, the delimiters kept.
    private static string BlankQuoted(string text)
    {
        // No line-break handling: an unclosed quote blanks everything to the end. The length never
        // changes, so offsets found in the result index the original text: `LOAD 'a;b'` becomes
        // `LOAD '   '`.
        var chars = text.ToCharArray();
        char? close = null;

        for (var i = 0; i < chars.Length; i++)
        {
            if (close != null)
            {
                if (chars[i] == close)
                    close = null;
                else
                    chars[i] = ' ';
            }
            else
            {
                close = chars[i] switch
                {
                    '\'' => '\'',
                    '"' => '"',
                    '[' => ']',
                    _ => null,
                };
            }
        }

        return new string(chars);
    }

    // Tracks where statements begin and end while a scanner walks the script: a statement ends
    // at a semicolon outside quotes, and a control line also ends at its line break.
    private sealed class StatementTracker
    {
        /// <summary>
        /// `_start` is set when the next non-blank character begins a statement. `_comment` marks a
        /// line that began with `//`. `_controlLine` means the current statement ends at its line
        /// break. `_letOrSet` lets quotes span lines.
        /// </summary>
        private bool _start = true, _comment, _controlLine, _letOrSet;

        /// <summary>
        /// A commented line never begins a statement; the next line does, after LineBreak clears
        /// the flag.
        /// </summary>
        public bool AtStart => _start && !_comment;

        /// <summary>
        /// Returns the statement's first word; it is a label when spaces or tabs and then a colon
        /// follow it, and a labelled LET or SET is not treated as an assignment.
        /// </summary>
        public string Begin(char[] chars, int i, out bool isLabel)
        {
            isLabel = false;

            // A `//` at the start of a statement leaves `_start` set, so the first word on the
            // next line begins the statement.
            if (chars[i] == '/' && i + 1 < chars.Length && chars[i + 1] == '/')
            {
                _comment = true;
                return "";
            }

            _start = false;

            var word = WordAt(chars, i);
            var after = i + word.Length;

            while (after < chars.Length && chars[after] is '\t' or ' ')
                after++;

            isLabel = after < chars.Length && chars[after] == ':';

            // A first word such as IF or NEXT makes the line break end the statement as well as a
            // semicolon would.
            _controlLine = ControlWords.Contains(word);
            _letOrSet = !isLabel
                && (word.Equals("LET", StringComparison.OrdinalIgnoreCase) || word.Equals("SET", StringComparison.OrdinalIgnoreCase));

            return word;
        }

        public void Semicolon()
        {
            // A semicolon outside quotes always starts a new statement and clears the control and
            // assignment flags.
            _start = true;
            _controlLine = false;
            _letOrSet = false;
        }

        public void LineBreak()
        {
            // Only a control line's break starts a new statement; in any other statement the break
            // is just whitespace.
            _start |= _controlLine;
            _controlLine = false;
            _comment = false;
        }

        /// <summary>
        /// A bracket always spans lines; a quote in LET or SET spans lines only when the same quote
        /// character appears somewhere later in the text, and any other quote closes at the break.
        /// </summary>
        public bool QuoteRunsOn(char[] chars, int i, char quote)
            => quote == '[' || _letOrSet && Array.IndexOf(chars, quote, i + 1) >= 0;
    }

    // The file-name part of a path as a lower-case wildcard pattern, each `$(...)` a `*`.
    private static string FileNamePattern(string path)
    {
        var pattern = new StringBuilder();

        for (var i = 0; i < path.Length; i++)
        {
            if (path[i] == '$' && i + 1 < path.Length && path[i + 1] == '(')
            {
                var depth = 0;

                for (; i < path.Length; i++)
                {
                    depth += path[i] == '(' ? 1 : path[i] == ')' ? -1 : 0;

                    if (depth == 0 && path[i] == ')')
                        break;
                }

                pattern.Append('*');
            }
            else
            {
                pattern.Append(path[i]);
            }
        }

        // Backslashes count as separators, and only the part after the last one is kept; an empty
        // name becomes `*`, which matches every file.
        var physical = pattern.ToString().Replace('\\', '/');
        var name = physical[(physical.LastIndexOf('/') + 1)..].Trim().ToLowerInvariant();

        return name.Length == 0 ? "*" : name;
    }

    // `*` wildcards only.
    private static bool FitsPattern(string name, string pattern)
    {
        // Greedy matching that backtracks to the last `*`: each retry lets that star absorb one
        // more character. The match is case-sensitive, but FileNamePattern lower-cases the pattern
        // and the stored name alike.
        var i = 0;
        var p = 0;
        var star = -1;
        var resumeAt = 0;

        while (i < name.Length)
        {
            if (p < pattern.Length && (pattern[p] != '*' && pattern[p] == name[i]))
            {
                i++;
                p++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                resumeAt = i;
            }
            else if (star >= 0)
            {
                p = star + 1;
                i = ++resumeAt;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars match nothing, so `a*` matches `a` and `*` matches the empty name.
        while (p < pattern.Length && pattern[p] == '*')
            p++;

        return p == pattern.Length;
    }

    // A comma in a quoted or bracketed name stays part of its name.
    private static IEnumerable<string> SplitNames(string names, bool unwrap = true)
    {
        // Quote characters stay in each piece; `[a,b], c` yields `a,b` and `c` when unwrapped, or
        // `[a,b]` and ` c` when not. Empty input yields one empty piece.
        var current = new StringBuilder();
        char? quote = null;

        foreach (var ch in names)
        {
            if (quote != null)
            {
                current.Append(ch);
                if (ch == (quote == '[' ? ']' : quote))
                    quote = null;

                continue;
            }

            if (ch is '\'' or '"' or '[')
                quote = ch;

            if (ch == ',')
            {
                yield return unwrap ? Unwrap(current.ToString()) : current.ToString();

                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        yield return unwrap ? Unwrap(current.ToString()) : current.ToString();
    }

    // `Label: LOAD ...` split into the label and the statement it labels.
    private static (string? Label, string Statement) SplitLabel(string statement)
    {
        // Unlike MatchTableLabel, this requires a load after the colon: `T: LOAD *` gives (`T`,
        // `LOAD *`), while `Note: see x` stays unlabelled.
        var match = TableLabelPattern.Match(statement);

        if (!match.Success)
            return (null, statement);

        var rest = match.Groups["rest"].Value.Trim();

        if (rest.Length == 0 || !LoadStatementStart.IsMatch(rest))
            return (null, statement);

        var name = Unwrap(match.Groups["name"].Value);

        return string.IsNullOrWhiteSpace(name) ? (null, statement) : (name, rest);
    }

    // Line comments at the start of a line and block comments are replaced by blanks, line
    // breaks kept; quoted text is left alone.
    internal static string BlankComments(string script)
    {
        // Output has the input's length with line breaks kept, which TablesByLine and the walk
        // rely on to map offsets. `//` is blanked only at the start of a line, after whitespace.
        var chars = script.ToCharArray();
        char? quote = null;
        var lineStart = true;
        var statement = new StatementTracker();

        for (var i = 0; i < chars.Length; i++)
        {
            var ch = chars[i];

            if (quote != null)
            {
                // A line break ends a quote unless it runs on; the break then also counts as a
                // line break for statement tracking.
                if (ch == '\n' && !statement.QuoteRunsOn(chars, i, quote.Value))
                {
                    quote = null;
                    lineStart = true;
                    statement.LineBreak();
                }
                else if (ch == (quote == '[' ? ']' : quote))
                {
                    quote = null;
                }

                continue;
            }

            if (ch == '\n')
            {
                lineStart = true;
                statement.LineBreak();
                continue;
            }

            var next = i + 1 < chars.Length ? chars[i + 1] : '\0';

            // `lineStart` stays set across leading whitespace, so an indented `//` line is blanked
            // too.
            if (lineStart && ch == '/' && next == '/')
            {
                while (i < chars.Length && chars[i] != '\n')
                    chars[i++] = ' ';

                i--;
                continue;
            }

            if (ch == '/' && next == '*' && CommentMayStartAfter(i == 0 ? '\n' : chars[i - 1]))
            {
                var close = script.IndexOf("*/", i + 2, StringComparison.Ordinal);

                for (var end = close < 0 ? chars.Length : close + 2; i < end; i++)
                {
                    if (chars[i] != '\n')
                        chars[i] = ' ';
                }

                i--;
                continue;
            }

            if (!char.IsWhiteSpace(ch))
            {
                lineStart = false;

                // Begin runs at the first non-blank character of each statement so LET and SET
                // quotes get their multi-line treatment.
                if (statement.AtStart)
                    statement.Begin(chars, i, out _);
            }

            if (ch == ';')
                statement.Semicolon();
            else if (ch is '"' or '\'' or '[')
                quote = ch;
        }

        return new string(chars);
    }

    // A `/*` glued to a word or path is not a comment opener.
    private static bool CommentMayStartAfter(char previous) =>
        char.IsWhiteSpace(previous) || previous is '&' or '(' or ')' or '+' or ',' or '-' or ';' or '<' or '=' or '>';

    // Statements of the comment-blanked script, each without its terminating semicolon.
    internal static IEnumerable<string> SplitStatements(string script)
    {
        // Comments are blanked first; only semicolons outside quotes split. Line breaks and
        // control lines stay inside the statement text, and each piece plus one semicolon restores
        // the blanked text.
        var text = BlankComments(script).ToCharArray();
        var current = new StringBuilder();
        char? quote = null;
        var statement = new StatementTracker();

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];

            if (quote != null)
            {
                current.Append(ch);

                if (ch == '\n' && !statement.QuoteRunsOn(text, i, quote.Value))
                {
                    quote = null;
                    statement.LineBreak();
                }
                else if (ch == (quote == '[' ? ']' : quote))
                {
                    quote = null;
                }

                continue;
            }

            if (ch == '\n')
                statement.LineBreak();
            else if (statement.AtStart && !char.IsWhiteSpace(ch))
                statement.Begin(text, i, out _);

            switch (ch)
            {
                case '"' or '\'' or '[':
                    quote = ch;
                    break;

                case ';':
                    statement.Semicolon();
                    // The terminating semicolon is neither appended nor yielded.
                    yield return current.ToString();
                    current.Clear();
                    continue;
            }

            current.Append(ch);
        }

        // Trailing text after the last semicolon is yielded even when it is only whitespace.
        if (current.Length > 0)
            yield return current.ToString();
    }

    // Each labelled table and the connection and first physical table its load reads.
    internal static Dictionary<string, QlikScriptTableSource> MapTableSources(string script)
    {
        // Tracks one open table at a time: a label line opens it, and a line with a semicolon
        // closes it. The first library path and the first detected table found in between are
        // kept.
        var sources = new Dictionary<string, QlikScriptTableSource>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(script))
            return sources;

        // Lines are trimmed and whole-line comments emptied, the same form ParseSqlSources uses,
        // so TablesByLine offsets match.
        var lines = script.Split('\n', StringSplitOptions.None).Select(StripComment).ToArray();
        var tablesByLine = TablesByLine(lines);

        string? libConnection = null;
        string? label = null;
        string? connection = null;
        string? tableRef = null;
        string? database = null;
        string? table = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // A LIB CONNECT line sets the fallback connection and is skipped even inside an open
            // table.
            var libConnectMatch = LibConnectPattern.Match(line);
            if (libConnectMatch.Success)
            {
                libConnection = Unwrap(libConnectMatch.Groups["name"].Value);
                continue;
            }

            // Outside an open table, only a label line matters, so unlabelled loads never appear
            // in the map.
            if (label == null)
            {
                label = MatchTableLabel(line);
                if (label == null)
                    continue;

                connection = null;
                tableRef = null;
                database = null;
                table = null;
            }

            connection ??= LibraryConnection(line);

            // Only the first reference found on each line is considered, and `??=` keeps the first
            // one across lines.
            var (lineRef, lineDatabase, lineTable) = tablesByLine[index].Count > 0
                ? tablesByLine[index][0]
                : (null, null, null);

            tableRef ??= lineRef;
            database ??= lineDatabase;
            table ??= lineTable;

            // A semicolon anywhere on the line counts, even inside quotes; when the next statement
            // is SQL, the table stays open so that statement supplies its source.
            if (line.Contains(';', StringComparison.Ordinal) && !ContinuesWithSqlSource(lines, index))
            {
                // A later load under the same label overwrites the earlier entry.
                sources[label] = new QlikScriptTableSource(connection ?? libConnection, tableRef, database, table);
                label = null;
                connection = null;
                tableRef = null;
                database = null;
                table = null;
            }
        }

        return sources;
    }

    private static bool ContinuesWithSqlSource(string[] lines, int index)
    {
        // Lines reach here already trimmed, so this looks at the first non-blank line after the
        // given one, e.g. `T: LOAD a;` followed by `SQL SELECT a FROM x`.
        for (var next = index + 1; next < lines.Length; next++)
        {
            if (!string.IsNullOrWhiteSpace(lines[next]))
            {
                return lines[next].StartsWith("SQL", StringComparison.OrdinalIgnoreCase)
                    || lines[next].StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    private static string? MatchTableLabel(string line)
    {
        // Unlike SplitLabel, a label alone on its line (`T:`) is accepted, so a load on the
        // following line still belongs to it.
        var match = TableLabelPattern.Match(line);

        if (!match.Success)
            return null;

        var rest = match.Groups["rest"].Value.Trim();

        if (rest.Length > 0 && !StatementStartPattern.IsMatch(rest))
            return null;

        var name = Unwrap(match.Groups["name"].Value);

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static string StripComment(string line)
    {
        // Returns the trimmed line, so callers work on trimmed lines; only lines that begin with
        // `//` are emptied.
        var trimmed = line.Trim();

        return trimmed.StartsWith("//", StringComparison.Ordinal) ? "" : trimmed;
    }

    private static string? LibraryConnection(string value)
    {
        var match = LibPathPattern.Match(value);

        if (!match.Success)
            return null;

        var name = Unwrap(match.Groups["name"].Value);

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static string Unwrap(string? value)
    {
        // Removes one pair of brackets or matching quotes and trims inside: `[ a ]` becomes `a`,
        // and `'x` is returned unchanged.
        var text = (value ?? "").Trim();

        if (text.Length >= 2
            && (text[0] == '[' && text[^1] == ']' || text[0] == '"' && text[^1] == '"' || text[0] == '\'' && text[^1] == '\''))
        {
            text = text[1..^1].Trim();
        }

        return text;
    }

    /// <summary>
    /// Matches `$(Include=` or `$(Must_Include=` in any case, with spaces allowed around the word.
    /// </summary>
    private static readonly Regex IncludeDirectiveAnywhere = new(
        @"\$\(\s*(?:Must_)?Include\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Words that create, change or drop a table, or pull in another file.
    private static readonly Regex TableAffecting = new(
        @"\b(?:LOAD|SELECT|SQL|DROP|RENAME|STORE|JOIN|KEEP|CONCATENATE|CALL|BINARY|EXECUTE)\b|\$\((?:Must_)?Include\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // One forward pass over the blanked script that records which sources feed each table and
    // each stored file, and gates every feature whose effect it cannot follow.
    private sealed class FeedWalk
    {
        /// <summary>
        /// Table name to the sources known to feed it; names compare case-sensitively.
        /// </summary>
        private readonly Dictionary<string, HashSet<QlikLineageRef>> _feeds = new(StringComparer.Ordinal);
        /// <summary>
        /// Tables whose feeds are ambiguous; a STORE of one is refused.
        /// </summary>
        private readonly HashSet<string> _tainted = new(StringComparer.Ordinal);
        /// <summary>
        /// Current variable values used for expansion; a name with no known value is absent.
        /// </summary>
        private readonly Dictionary<string, string> _variables = new(StringComparer.Ordinal);
        /// <summary>
        /// Keywords of the open IF, DO, SWITCH and FOR blocks; it runs alongside `_frames`.
        /// </summary>
        private readonly Stack<string> _blocks = new();
        /// <summary>
        /// Recorded SUB bodies by name, case-insensitively; a later definition replaces an earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, SubBody> _subs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File-name patterns of STOREs the walk could not read; a `*` refuses every store in
        /// Finish.
        /// </summary>
        private readonly List<string> _unreadableStorePatterns = [];

        // Block-stack depth at the start of each open call.
        private readonly Stack<int> _callBlockBase = new();
        private readonly Stack<BlockFrame> _frames = new();
        /// <summary>
        /// Set between SUB and END SUB; while set, statements are stored in the body instead of
        /// being walked.
        /// </summary>
        private SubBody? _recording;
        private int _replayed;

        /// <summary>
        /// Set by an unconditional EXIT SUB at the top level of a replayed body; it stops the
        /// replay.
        /// </summary>
        private bool _exitSub;
        /// <summary>
        /// `_connection` is the LIB CONNECT in force. `_lastFresh` is the last labelled,
        /// non-mapping fresh table, which a bare JOIN or CONCATENATE targets.
        /// </summary>
        private string? _connection, _lastFresh;
        /// <summary>
        /// A preceding load with no source, waiting for the next statement to supply one.
        /// </summary>
        private (string? Target, TargetKind Kind, bool Mapping, List<string> ApplyMaps)? _pending;

        // The names whose value the walk knows for certain.
        private readonly HashSet<string> _certain = new(StringComparer.Ordinal);

        // Names whose value came from the pin map; the script never overrides them.
        private readonly HashSet<string> _pinned = new(StringComparer.Ordinal);

        public FeedWalk(IReadOnlyDictionary<string, string>? pinned)
        {
            // Pinned names with a non-null value start known and certain, and the script's
            // assignments never change them.
            foreach (var (name, value) in pinned ?? new Dictionary<string, string>())
            {
                if (value != null)
                {
                    _variables[name] = value;
                    _certain.Add(name);
                    _pinned.Add(name);
                }
            }
        }

        /// <summary>
        /// Filled in as statements are stepped and completed by Finish.
        /// </summary>
        public QlikScriptFeedAnalysis Result { get; } = new();

        /// <summary>Returns false when the walk must stop.</summary>
        public bool Step(string raw)
        {
            var statement = raw.TrimStart();

            // Control lines at the front are handled first: recorded while inside a SUB, otherwise
            // applied to the block stack.
            for (var control = ControlLine.Match(statement); control.Success && control.Index == 0;
                 control = ControlLine.Match(statement))
            {
                if (_recording != null)
                    Record(control.Value.Trim(), controlLine: true);
                else
                    EnterOrLeave(control.Value.Trim());

                statement = statement[control.Length..].TrimStart();
            }

            // While recording, the remainder is stored as written and nothing else is evaluated.
            if (_recording != null)
            {
                if (statement.Length > 0)
                    Record(statement, controlLine: false);

                return true;
            }

            var collapsed = Whitespace.Replace(statement, " ").Trim();
            if (collapsed.Length == 0)
                return true;

            // A load left open by the previous statement must be continued by this one.
            var deferred = _pending;
            _pending = null;

            // For example, `T: LOAD a;` with no FROM leaves T pending; `SQL SELECT a FROM x;`
            // continues it, while `DROP TABLE y;` breaks it and marks the result untrackable.
            if (deferred != null && !IsContinuation(collapsed))
            {
                BrokenPreceding();
                deferred = null;
            }

            // A control statement that still has text on its own line, e.g. `IF x THEN LOAD ...;`
            // with no line break after THEN.
            if (LeadingControl.IsMatch(collapsed))
            {
                EnterOrLeave(collapsed);

                // An assignment trailing the keyword (`IF Check=0 THEN set ErrorMode=0;`) makes
                // the variable it names unknown.
                foreach (Match inline in AssignmentAnywhere.Matches(collapsed))
                {
                    if (inline.Groups["name"].Value.Equals("ErrorMode", StringComparison.OrdinalIgnoreCase))
                        Gate("ErrorMode");

                    Forget(inline.Groups["name"].Value);
                }

                // A table-changing word anywhere in an inline control statement makes it
                // unclassified.
                if (TableAffecting.IsMatch(collapsed))
                    Unclassified(collapsed);

                return true;
            }

            var assignment = AssignmentStatement.Match(collapsed);
            if (assignment.Success)
            {
                Assign(assignment);
                return true;
            }

            // Any statement other than a harmless one or a CALL marks the innermost open block as
            // touched; a replayed CALL body marks it through its own statements.
            if (_frames.Count > 0 && !LeavesTablesAlone(collapsed))
                _frames.Peek().Touched = true;

            // Checked on the unexpanded text, so a table name built from a variable can be seen.
            GateRaw(collapsed);

            // The unexpanded text is kept so CALL can tell literal arguments from expanded ones.
            var written = collapsed;

            if (IncludeDirectiveAnywhere.IsMatch(collapsed))
            {
                Unclassified(collapsed);
                return true;
            }

            // Expansion uses every value known, certain or not.
            collapsed = ExpandVariables(collapsed, _variables) ?? collapsed;

            // EXIT SUB is handled only during a replay; outside one it falls through and counts as
            // harmless.
            if (_callBlockBase.Count > 0)
            {
                var earlyExit = ExitSubStatement.Match(collapsed);

                if (earlyExit.Success)
                {
                    var rest = earlyExit.Groups["rest"].Value.TrimStart();

                    // An exit from inside a block of the callee, or a conditional one, cannot be
                    // followed.
                    if (_blocks.Count > _callBlockBase.Peek() ||
                        rest.StartsWith("WHEN", StringComparison.OrdinalIgnoreCase) ||
                        rest.StartsWith("UNLESS", StringComparison.OrdinalIgnoreCase))
                    {
                        // An EXIT SUB inside a callee's block, or with a condition, cannot be
                        // followed.
                        Gate("EXIT");
                    }
                    else
                    {
                        _exitSub = true;
                    }

                    return true;
                }
            }

            // Whether any control block is open, including blocks opened before the current call.
            var inBlock = _blocks.Count > 0;
            var exitOrCall = ExitOrCallStatement.Match(collapsed);

            if (exitOrCall.Success)
                return ExitOrCall(exitOrCall, inBlock, written);

            if (AnyConnectStatement.IsMatch(collapsed))
            {
                var connect = LibConnectPattern.Match(collapsed);
                // Only a LIB CONNECT at the start of the statement names a connection; any other
                // connect leaves the walk with no connection.
                _connection = connect.Success && connect.Index == 0 ? Unwrap(connect.Groups["name"].Value) : null;

                return true;
            }

            var dropOrRename = DropOrRenameStatement.Match(collapsed);

            if (dropOrRename.Success)
            {
                // Any DROP or RENAME, including field ones, ends the bare JOIN target.
                _lastFresh = null;

                // Field drops and renames are followed no further; a table drop or rename inside a
                // block, or one DropOrRename cannot read, is unclassified.
                if (dropOrRename.Groups["kind"].Value.StartsWith("TABLE", StringComparison.OrdinalIgnoreCase) && (inBlock || !DropOrRename(dropOrRename.Groups["verb"].Value, dropOrRename.Groups["rest"].Value)))
                {
                    Unclassified(collapsed);
                }

                return true;
            }

            if (StoreStatement.IsMatch(collapsed))
            {
                // A store after an untrackable statement or inside a block is still recorded, but
                // refused with that reason.
                AddStore(collapsed, Result.Untrackable ? "after an untrackable statement" : inBlock ? "inside a control block" : null);
                return true;
            }

            // A driver command that returns no rows reads no table.
            if (IsNoResultSql(collapsed))
            {
                Result.Loads.Add(new QlikScriptLoad([new QlikLineageRef(QlikSourceKind.LibConnection, _connection, null, null, null, null)], false, true));
                return true;
            }

            // A label followed by something other than a load stays part of the statement and is
            // classified below.
            var (label, body) = SplitLabel(collapsed);
            if (LoadStatementStart.IsMatch(body))
            {
                Load(label, body, deferred);
                return true;
            }

            // SECTION ACCESS and DIRECTORY are gated here and then also fall to unclassified,
            // since neither matches HarmlessStatement.
            if (collapsed.StartsWith("SECTION ACCESS", StringComparison.OrdinalIgnoreCase))
                Gate("Section Access");
            else if (collapsed.StartsWith("DIRECTORY", StringComparison.OrdinalIgnoreCase))
                Gate("DIRECTORY");

            // A label that precedes no load, or any statement that is not harmless, makes the
            // result untrackable.
            if (TableLabelPattern.IsMatch(collapsed) || !HarmlessStatement.IsMatch(collapsed))
                Unclassified(collapsed);

            return true;
        }

        // `SQL ALTER ...`, `SQL SET ...` and `SQL USE ...` issue no query.
        private static bool IsNoResultSql(string statement)
        {
            // Works on collapsed text, so single spaces separate words: `SQL SET x=1` qualifies,
            // `SQL SELECT ...` does not.
            var words = statement.Split(' ', 3);

            return words.Length >= 2
                && words[0].Equals("SQL", StringComparison.OrdinalIgnoreCase)
                && words[1].ToUpperInvariant() is "ALTER" or "SET" or "USE";
        }

        // An unlabelled statement whose prefix before its LOAD or SELECT is only `SQL` continues
        // a preceding load that had no source.
        private static bool IsContinuation(string statement)
        {
            // An empty prefix also passes the All check, so a plain unlabelled `LOAD ... FROM x`
            // continues a pending load, as does `SQL SELECT ...`.
            if (LeadingControl.IsMatch(statement) || AssignmentStatement.IsMatch(statement) || IsNoResultSql(statement))
                return false;

            var (label, body) = SplitLabel(statement);

            if (label != null || !LoadStatementStart.IsMatch(body))
                return false;

            var keyword = LoadKeyword.Match(BlankQuoted(body));

            return BlankQuoted(keyword.Success ? body[..keyword.Index] : body)
                .Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
                .All(w => w.Equals("SQL", StringComparison.OrdinalIgnoreCase));
        }

        private void BrokenPreceding()
        {
            // Marks the whole result untrackable as well as gating it.
            Result.Untrackable = true;
            Gate("broken preceding load");
        }

        public void Gate(string feature)
        {
            // GateFailures keeps the order in which each feature first failed, without duplicates.
            Result.Features.Add(feature);

            if (!Result.GateFailures.Contains(feature))
                Result.GateFailures.Add(feature);
        }

        // For file text, where the feature is the whole report.
        public void GateText(string feature)
        {
            // Put at the front of the failures, or second when an include is already first.
            Result.Features.Add(feature);

            if (!Result.GateFailures.Contains(feature))
                Result.GateFailures.Insert(Result.GateFailures.FirstOrDefault() == "include" ? 1 : 0, feature);
        }

        /// <summary>
        /// Gates an include or a leading macro call, then checks whether a table name depends on a
        /// variable that is not certain.
        /// </summary>
        private void GateRaw(string raw)
        {
            if (IncludeDirectiveAnywhere.IsMatch(raw))
                Gate("include");
            else if (raw.StartsWith("$(", StringComparison.Ordinal))
                Gate("macro");

            if (!raw.Contains("$(", StringComparison.Ordinal))
                return;

            // A table name built from a variable the walk does not know for certain.
            var label = TableLabelPattern.Match(raw);
            var loadClause = LoadKeyword.Match(BlankQuoted(raw));

            string loadPart = loadClause.Success ? raw[..loadClause.Index] : raw;
            var store = StoreStatement.IsMatch(raw) ? WalkStoreStatement.Match(raw) : null;
            var resident = ResidentClause.Match(raw);

            // Tested in turn: the label, the prefix before LOAD, the resident name and the token
            // after it, any DROP or RENAME text, and a STORE's table.
            if ((label.Success && Uncertain(label.Groups["name"].Value)) ||
                (loadClause.Success && Uncertain(loadPart)) ||
                (resident.Success && (Uncertain(resident.Groups["name"].Value) || Uncertain(FirstToken(raw[resident.Groups["name"].Index..])))) ||
                (DropOrRenameStatement.IsMatch(raw) && Uncertain(raw)) ||
                (store is { Success: true } && (Uncertain(store.Groups["table"].Value))))
            {
                Gate("variable table name");
            }
        }

        // Whether the text holds a `$(...)` reference the walk cannot spell out for certain.
        private bool Uncertain(string text)
        {
            // With `v` certain, `T_$(v)` is certain, while `T_$(w)` and `$(=1+1)` are not. For
            // `$(a$(b))`, the first match starts at the inner reference, not at the outer `$(`, so
            // it too counts as uncertain.
            for (var at = text.IndexOf("$(", StringComparison.Ordinal); at >= 0; at = text.IndexOf("$(", at + 2, StringComparison.Ordinal))
            {
                var reference = VariableReference.Match(text, at);
                if (!reference.Success || reference.Index != at || !_certain.Contains(reference.Groups["name"].Value.Trim()))
                    return true;
            }

            return false;
        }

        private static string FirstToken(string text)
        {
            // Text up to the first whitespace or semicolon, used to catch a resident name built
            // from a variable.
            var end = text.IndexOfAny([' ', '\t', '\n', '\r', ';']);

            return end < 0 ? text : text[..end];
        }

        // Prefix words before the LOAD keyword, quote-blanked, so quoted text cannot look like one.
        private void GatePrefixWords(string statement)
        {
            // Quote-blanked, so a quoted table or field name that looks like a prefix word is not
            // taken for one.
            var blanked = BlankQuoted(statement);
            var loadClause = LoadKeyword.Match(blanked);

            foreach (var feature in (loadClause.Success ? blanked[..loadClause.Index] : blanked)
                         .Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).Select(PrefixFeature).OfType<string>())
                Gate(feature);

            // EXTENSION is gated wherever it appears in the statement, not only before the LOAD.
            if (blanked.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).Any(
                    w => w.Equals("EXTENSION", StringComparison.OrdinalIgnoreCase)))
                Gate("EXTENSION");
        }

        public void Finish()
        {
            // A SUB never closed by END SUB makes the result untrackable.
            if (_recording != null)
            {
                Result.Untrackable = true;
                Gate("unreadable SUB");
                _recording = null;
            }

            // An unclosed control block is a gate of its own.
            while (_frames.Count > 0)
                Gate(_frames.Pop().Feature);

            if (_pending != null)
            {
                BrokenPreceding();
                _pending = null;
            }

            // When the result is not StraightLine, every store is emptied and refused, and pattern
            // refusals are skipped.
            if (!Result.StraightLine)
            {
                for (var i = 0; i < Result.Stores.Count; i++)
                    Result.Stores[i] = Result.Stores[i] with { Feeds = [], Refusal = "script not straight-line" };

                return;
            }

            // A stored file that an unreadable STORE may also have written is refused.
            if (_unreadableStorePatterns.Count == 0)
                return;

            for (var i = 0; i < Result.Stores.Count; i++)
            {
                var stored = Result.Stores[i];
                // Each readable store's file name is compared against the patterns: `sales_*.qvd`
                // from an unresolved STORE refuses a stored `sales_a.qvd`.
                var name = FileNamePattern(stored.Path);

                if (stored.Refusal == null && _unreadableStorePatterns.Any(p => FitsPattern(name, p)))
                    Result.Stores[i] = stored with { Feeds = [], Refusal = "file an unreadable STORE may also write" };
            }
        }

        private void Unclassified(string statement)
        {
            // Every unclassified statement makes the result untrackable and is counted under its
            // shape.
            Result.Untrackable = true;
            Result.UnclassifiedStatements++;

            var shape = Shape(statement);
            Result.UnclassifiedShapes[shape] = Result.UnclassifiedShapes.GetValueOrDefault(shape) + 1;

            GatePrefixWords(statement);

            Gate("unclassified " + shape);
        }

        // The first word of a statement the walk never accounted for.
        private static string Shape(string statement)
        {
            // Shapes: `T:LOAD` gives `label`, `DROP TABLE x` gives `DROP`, and `Sleep 5` gives
            // `other`; a label with a space before the colon falls through to the keyword test.
            if (statement.Contains("$(Include", StringComparison.OrdinalIgnoreCase) || statement.Contains("$(Must_Include", StringComparison.OrdinalIgnoreCase))
                return "include";

            var word = WordAt(statement.ToCharArray(), 0);

            if (word.Length > 0 && statement.Length > word.Length && statement[word.Length] == ':')
                return "label";

            return ShapeKeywords.Contains(word) ? word.ToUpperInvariant() : "other";
        }

        // A name assigned inside a branch or a loop reads as unknown afterwards. A pinned name
        // keeps its pinned value.
        private void Forget(string name)
        {
            // The name becomes both unknown and uncertain.
            if (_pinned.Contains(name)) return;

            _variables.Remove(name);
            _certain.Remove(name);
        }

        private void EnterOrLeave(string line)
        {
            // SUB starts recording. Openers push a block and a frame, and closers pop them. Branch
            // words mark the open frame, and any other keyword, such as END SUB outside a
            // recording, is gated.
            var control = LeadingControl.Match(line);
            if (!control.Success)
                return;

            var keyword = Whitespace.Replace(control.Groups["keyword"].Value, "").ToUpperInvariant();
            // `=` and `(` are spaced out so `FOR i=1 TO 3` yields `i` as its first word.
            var words = control.Groups["rest"].Value.Replace("=", " = ").Replace("(", " (").Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (keyword == "SUB")
            {
                Result.Features.Add("SUB");
                StartRecording(line);
                return;
            }

            var feature = ControlFeature(keyword);
            Result.Features.Add(feature);
            var rest = control.Groups["rest"].Value;

            switch (keyword)
            {
                case "IF":
                case "DO":
                case "SWITCH":
                case "FOR":
                    _blocks.Push(keyword);
                    // The frame starts touched when the statement after THEN on the same line
                    // would change a table.
                    _frames.Push(new BlockFrame(feature) { Touched = !InlineBodyLeavesTablesAlone(keyword, rest) });

                    if (keyword == "FOR")
                    {
                        // The loop variable changes on each pass, so it is forgotten: `f` for `FOR
                        // EACH f IN ...`, `i` for `FOR i = 1 TO 3`.
                        var variable = words.Length > 1 && words[0].Equals("EACH", StringComparison.OrdinalIgnoreCase)
                            ? words[1]
                            : words.FirstOrDefault();

                        if (variable != null)
                            Forget(variable);
                    }

                    break;

                case "ELSEIF":
                case "ELSE":
                case "CASE":
                case "DEFAULT":
                    // A branch word with no open block cannot be placed and is gated.
                    if (_frames.Count == 0)
                    {
                        Gate(feature);
                        return;
                    }

                    if (!InlineBodyLeavesTablesAlone(keyword, rest))
                        _frames.Peek().Touched = true;

                    break;

                case "NEXT":
                case "LOOP":
                case "ENDIF":
                case "ENDSWITCH":
                    // A closer pops whatever block is on top; CloseBlock then checks whether the
                    // frame's family matches.
                    if (_blocks.Count > 0)
                        _blocks.Pop();

                    CloseBlock(feature);
                    break;

                default:
                    Gate(feature);
                    break;
            }
        }

        // A block that touched no table is counted and passed; any other is a gate.
        private void CloseBlock(string feature)
        {
            // For example, an IF that holds only a TRACE closes with an untouched frame of family
            // IF and is counted as having no effect; a FOR closed by END IF gates both families
            // and marks the enclosing frame.
            if (_frames.Count == 0)
            {
                Gate(feature);
                return;
            }

            var frame = _frames.Pop();
            Result.ControlBlocks[frame.Feature] = Result.ControlBlocks.GetValueOrDefault(frame.Feature) + 1;

            if (!frame.Touched && frame.Feature == feature)
            {
                Result.BlocksWithoutEffect[frame.Feature] = Result.BlocksWithoutEffect.GetValueOrDefault(frame.Feature) + 1;
                return;
            }

            Gate(frame.Feature);
            Gate(feature);

            if (_frames.Count > 0)
                _frames.Peek().Touched = true;
        }

        private static bool LeavesTablesAlone(string statement)
        {
            // A label makes even a harmless-looking statement count as changing a table.
            if (HarmlessStatement.IsMatch(statement) && !TableLabelPattern.IsMatch(statement))
                return true;

            var call = ExitOrCallStatement.Match(statement);

            // A CALL counts as harmless here because its replayed statements mark any open frame
            // themselves.
            return call.Success && call.Groups["verb"].Value.StartsWith("CALL", StringComparison.OrdinalIgnoreCase);
        }

        // The statement that follows THEN or ELSE on the keyword's own line.
        private static bool InlineBodyLeavesTablesAlone(string keyword, string rest)
        {
            // Returns false for an IF or ELSEIF with no THEN on the line, so its frame starts
            // touched; openers other than IF, and branch words other than ELSE, always return
            // true.
            string body;

            if (keyword is "IF" or "ELSEIF")
            {
                var then = ThenWord.Match(rest);
                if (!then.Success)
                    return false;

                body = rest[(then.Index + then.Length)..].Trim();
            }
            else if (keyword == "ELSE")
            {
                body = rest.Trim();
            }
            else
            {
                return true;
            }

            if (body.Length == 0)
                return true;

            var assignment = AssignmentStatement.Match(body);

            // An inline assignment is harmless unless it sets ErrorMode; any other inline
            // statement is judged by LeavesTablesAlone.
            if (!assignment.Success || assignment.Groups["name"].Value.Equals("ErrorMode", StringComparison.OrdinalIgnoreCase))
                return LeavesTablesAlone(body);

            return true;
        }

        /// <summary>
        /// Groups keywords into families: IF, FOR, DO, SUB, and SWITCH for everything else (CASE,
        /// DEFAULT, ENDSWITCH).
        /// </summary>
        private static string ControlFeature(string keyword) =>
            keyword switch
            {
                "IF" or "ELSEIF" or "ELSE" or "ENDIF" => "IF",
                "NEXT" or "FOR" => "FOR",
                "DO" or "LOOP" => "DO",
                "ENDSUB" or "SUB" => "SUB",
                _ => "SWITCH",
            };

        private void StartRecording(string line)
        {
            // A SUB arriving while a preceding load waits breaks that load.
            if (_pending != null)
            {
                BrokenPreceding();
                _pending = null;
            }

            var definition = SubDefinition.Match(line);
            var parameters = definition.Success && definition.Groups["parameters"].Success
                && !string.IsNullOrWhiteSpace(definition.Groups["parameters"].Value)
                ? definition.Groups["parameters"].Value.Split(',').Select(p => p.Trim()).ToList()
                : new List<string>();

            // The body is recorded even when unsupported; a later CALL of it reports the reason
            // instead of replaying it.
            _recording = new SubBody { Name = definition.Success ? definition.Groups["name"].Value : null };

            // An invalid parameter name, including an empty one as in `SUB s(a,)`, marks the SUB
            // unreadable.
            if (!definition.Success || parameters.Any(p => !VariableName.IsMatch(p)))
                _recording.Unsupported = "unreadable SUB";
            else
                _recording.Parameters.AddRange(parameters.Where(p => p.Length > 0));

            // A SUB defined inside an open block is marked unsupported.
            if (_blocks.Count > 0)
                _recording.Unsupported ??= "SUB defined in a block";
        }

        private void Record(string piece, bool controlLine)
        {
            var body = _recording!;
            var control = LeadingControl.Match(controlLine ? piece : Whitespace.Replace(piece, " ").Trim());
            var keyword = control.Success ? Whitespace.Replace(control.Groups["keyword"].Value, "").ToUpperInvariant() : null;

            // END SUB registers the body by name, replacing any earlier SUB of that name; text
            // after END SUB in the same piece marks it unreadable.
            if (keyword == "ENDSUB")
            {
                if (!controlLine && control.Groups["rest"].Value.Trim().Length > 0)
                    body.Unsupported ??= "unreadable SUB";

                if (body.Name != null)
                    _subs[body.Name] = body;

                _recording = null;
                return;
            }

            // END SUB sharing a statement with the last body statement cannot be split out, so
            // recording stops here and the gate is raised at once.
            if (!controlLine && EndSubLine.IsMatch(piece))
            {
                body.Unsupported ??= "unreadable SUB";
                _recording = null;
                Result.Untrackable = true;
                Gate("unreadable SUB");
                return;
            }

            // Control words seen in a body are still counted as features; a SUB inside a SUB makes
            // the outer one unsupported.
            if (keyword != null)
            {
                Result.Features.Add(ControlFeature(keyword));

                if (keyword == "SUB")
                    body.Unsupported ??= "nested SUB definition";
            }

            // Control lines get their line break back so that, on replay, Step's ControlLine loop
            // can peel them again.
            body.Pieces.Add(controlLine ? piece + "\n" : piece);
        }

        // Replays a recorded SUB body with its parameters bound, then restores the caller's
        // variables and passes changed values back through variable arguments.
        private bool Call(string target, string? writtenTarget)
        {
            // Reasons are checked in order: unreadable arguments, an undefined SUB, an unsupported
            // body, the depth cap, then the piece cap.
            Result.Features.Add("CALL");

            var call = CallTarget.Match(target.Trim());
            var arguments = call.Success ? SplitArguments(call.Groups["arguments"].Value) : null;
            var written = writtenTarget == null ? null : CallTarget.Match(writtenTarget.Trim());
            var writtenArguments = written is { Success: true } ? SplitArguments(written.Groups["arguments"].Value) : null;

            SubBody? sub = null;
            var reason = arguments == null
                ? "unreadable CALL"
                : !_subs.TryGetValue(call.Groups["name"].Value, out sub)
                    ? "SUB not defined above"
                    : sub.Unsupported ?? (_callBlockBase.Count >= MaxCallDepth ? "depth cap"
                        : _replayed + sub.Pieces.Count > MaxReplayedPieces ? "statement cap" : null);

            // An unresolved call is counted under its reason, clears the bare JOIN target and
            // makes the result untrackable.
            if (reason != null || sub == null || arguments == null)
            {
                reason ??= "unreadable CALL";
                Result.UnresolvedCalls[reason] = Result.UnresolvedCalls.GetValueOrDefault(reason) + 1;
                _lastFresh = null;
                Gate("CALL");
                Unclassified("CALL");
                return true;
            }

            var saved = new List<(string Name, bool Had, string? Value, string? Argument, bool Certain)>();
            var literal = new List<bool>();

            // An argument is literal only when the unexpanded call has the same argument count;
            // otherwise no parameter is certain.
            for (var i = 0; i < sub.Parameters.Count; i++)
            {
                literal.Add(i < arguments.Count
                    && writtenArguments != null && writtenArguments.Count == arguments.Count
                    && IsWrittenLiteral(writtenArguments[i]));
            }

            for (var i = 0; i < sub.Parameters.Count; i++)
            {
                var parameter = sub.Parameters[i];
                // A parameter with no matching argument, or one whose value is unknown, is removed
                // for the replay. `CALL s('T1')` binds the first parameter to `T1`, certain
                // because it was written as a literal.
                var value = i < arguments.Count ? ArgumentValue(arguments[i]) : null;

                saved.Add((parameter, _variables.TryGetValue(parameter, out var previous), previous, value, _certain.Contains(parameter)));

                if (value == null)
                    _variables.Remove(parameter);
                else
                    _variables[parameter] = value;

                if (value != null && literal[i])
                    _certain.Add(parameter);
                else
                    _certain.Remove(parameter);
            }

            // The depths are saved so an unbalanced body can be detected and unwound, and so EXIT
            // SUB can tell whether it sits inside one of the callee's blocks.
            var blockDepth = _blocks.Count;
            var frameDepth = _frames.Count;
            _callBlockBase.Push(blockDepth);
            _replayed += sub.Pieces.Count;

            var carryOn = true;

            foreach (var piece in sub.Pieces)
            {
                // Each piece goes through Step, so a CALL inside the body replays recursively up
                // to MaxCallDepth.
                carryOn = Step(piece);

                if (!carryOn || _exitSub)
                    break;
            }

            _exitSub = false;
            _callBlockBase.Pop();

            // A body that leaves blocks open or closes the caller's blocks is unwound: the extra
            // frames are gated and the call is unclassified.
            if (_blocks.Count != blockDepth || _frames.Count != frameDepth)
            {
                while (_blocks.Count > blockDepth)
                    _blocks.Pop();

                while (_frames.Count > frameDepth)
                    Gate(_frames.Pop().Feature);

                Result.UnresolvedCalls["unbalanced SUB body"] = Result.UnresolvedCalls.GetValueOrDefault("unbalanced SUB body") + 1;
                Gate("CALL");
                Unclassified("CALL");
            }

            // Each parameter's earlier value and certainty are restored after the replay.
            for (var i = 0; i < saved.Count; i++)
            {
                var (name, had, previous, argument, certain) = saved[i];
                var result = _variables.GetValueOrDefault(name);

                if (certain)
                    _certain.Add(name);
                else
                    _certain.Remove(name);

                if (had)
                    _variables[name] = previous!;
                else
                    _variables.Remove(name);

                var passed = i < arguments.Count ? arguments[i].Trim() : "";

                // When the argument was a bare, non-pinned variable name and the parameter ended
                // with a different value, the caller's variable takes that value but becomes
                // uncertain.
                if (VariableName.IsMatch(passed) && !_pinned.Contains(passed) && !string.Equals(result, argument, StringComparison.Ordinal))
                {
                    _certain.Remove(passed);

                    if (result == null)
                        _variables.Remove(passed);
                    else
                        _variables[passed] = result;
                }
            }

            // Counted even when the body was unbalanced.
            Result.InlinedCalls++;

            return carryOn;
        }

        private bool IsWrittenLiteral(string argument)
        {
            // Literal forms: a single-quoted string with no inner quote and only certain
            // references, an integer, or the name of a certain variable.
            var text = argument.Trim();

            if (text.Length >= 2 && text[0] == '\'' && text[^1] == '\'' && text[1..^1].IndexOf('\'') < 0)
                return !Uncertain(text);

            return IsInteger(text) || VariableName.IsMatch(text) && _certain.Contains(text);
        }

        private static bool IsInteger(string value)
        {
            // An optional leading minus, then one or more ASCII digits: `-12` passes, while `-`
            // and `1.5` do not.
            var digits = value.StartsWith('-') ? value[1..] : value;

            return digits.Length > 0 && digits.All(char.IsAsciiDigit);
        }

        private string? ArgumentValue(string argument)
        {
            // `'a b'` gives `a b`, while `''` and a quoted value with `$` or `;` give null; an
            // integer is used as written, and a variable name gives its current value or null.
            var text = argument.Trim();

            if (text.Length >= 2 && text[0] == '\'' && text[^1] == '\'' && text[1..^1].IndexOf('\'') < 0)
            {
                var inner = text[1..^1];

                return inner.Length != 0 && !inner.Contains('$') && !inner.Contains(';') ? inner : null;
            }

            if (IsInteger(text))
                return text;

            return VariableName.IsMatch(text) ? _variables.GetValueOrDefault(text) : null;
        }

        // Arguments split on top-level commas; null when quotes or parentheses do not balance.
        private static List<string>? SplitArguments(string arguments)
        {
            // For `'a,b', f(1,2), c` the pieces are `'a,b'`, ` f(1,2)` and ` c`; empty text gives
            // an empty list, and a stray `)` gives null.
            var list = new List<string>();

            if (string.IsNullOrWhiteSpace(arguments))
                return list;

            var current = new StringBuilder();
            char? close = null;
            var depth = 0;

            foreach (var ch in arguments)
            {
                if (close != null)
                {
                    current.Append(ch);

                    if (ch == close)
                        close = null;

                    continue;
                }

                switch (ch)
                {
                    case '"' or '\'':
                        close = ch;
                        break;

                    case '[':
                        close = ']';
                        break;

                    case '(':
                        depth++;
                        break;

                    case ')':
                        depth--;
                        break;

                    case ',' when depth == 0:
                        list.Add(current.ToString());
                        current.Clear();
                        continue;
                }

                if (depth < 0)
                    return null;

                current.Append(ch);
            }

            if (close != null || depth != 0)
                return null;

            list.Add(current.ToString());

            return list;
        }

        private void Assign(Match assignment)
        {
            // The script's own assignments never make a name certain, so a table name built from
            // one still gates as a variable table name.
            var name = assignment.Groups["name"].Value;

            if (name.Contains('.'))
                Result.Features.Add("dotted variable");

            // Setting ErrorMode to anything other than 1 is gated.
            if (name.Equals("ErrorMode", StringComparison.OrdinalIgnoreCase)
                && assignment.Groups["value"].Value.Trim().Trim('\'', '"').Trim() != "1")
            {
                Gate("ErrorMode");
            }

            if (_pinned.Contains(name))
                return;

            _certain.Remove(name);

            // Inside a block the branch may not run, so the name becomes unknown.
            if (_blocks.Count > 0)
            {
                Forget(name);
                return;
            }

            var expanded = (ExpandVariables(assignment.Groups["value"].Value.Trim(), _variables) ?? "").Trim();
            string? value;

            if (assignment.Groups["kind"].Value.Equals("SET", StringComparison.OrdinalIgnoreCase))
            {
                value = expanded.Trim('\'', '"').Trim();

                if (value.Length == 0 || value.Contains('(') || value.Contains('$'))
                    value = null;
            }
            else if (expanded.Length >= 2 && expanded[0] == '\'' && expanded[^1] == '\'' && expanded[1..^1].IndexOf('\'') < 0)
            {
                // A LET of a single-quoted literal keeps the inner text: `LET v = 'abc'` stores
                // `abc`.
                value = expanded[1..^1].Trim();

                if (value.Length == 0 || value.Contains('$'))
                    value = null;
            }
            else
            {
                // Any other LET is kept only when it parses as an invariant number, e.g. `1.5`;
                // `LET d = Today()` makes `d` unknown.
                value = double.TryParse(expanded, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? expanded : null;
            }

            // A rejected value removes the name rather than keeping a stale value.
            if (value == null || value.Contains(';'))
            {
                _variables.Remove(name);
                return;
            }

            _variables[name] = value;
        }

        private bool ExitOrCall(Match exitOrCall, bool inBlock, string written)
        {
            if (exitOrCall.Groups["verb"].Value.StartsWith("CALL", StringComparison.OrdinalIgnoreCase))
            {
                var writtenCall = ExitOrCallStatement.Match(written);

                // The expanded call supplies argument values, and the unexpanded one shows which
                // arguments were written literally.
                return Call(exitOrCall.Groups["rest"].Value, writtenCall.Success ? writtenCall.Groups["rest"].Value : null);
            }

            var rest = exitOrCall.Groups["rest"].Value.TrimStart();

            // Only an unconditional EXIT SCRIPT outside every block stops the walk; any other EXIT
            // SCRIPT is gated and the walk goes on.
            if (!inBlock && !rest.StartsWith("WHEN", StringComparison.OrdinalIgnoreCase) && !rest.StartsWith("UNLESS", StringComparison.OrdinalIgnoreCase))
            {
                Result.Exited = true;
                return false;
            }

            Gate("EXIT");

            return true;
        }

        private void Load(string? label, string body, (string? Target, TargetKind Kind, bool Mapping, List<string> ApplyMaps)? pending)
        {
            // Target resolution order: a named CONCATENATE or JOIN, then a bare one using the last
            // fresh table, then the label; a pending preceding load fills an empty target.
            GatePrefixWords(body);

            // The prefix is cut at the keyword found in quote-blanked text, so a quoted `LOAD`
            // inside a name does not split it.
            var blanked = BlankQuoted(body);
            var keyword = LoadKeyword.Match(blanked);
            var prefix = keyword.Success ? body[..keyword.Index] : body;
            var mapping = prefix.Split(' ').Any(w => w.Equals("MAPPING", StringComparison.OrdinalIgnoreCase));
            var explicitTarget = ExplicitTargetPattern.Match(prefix);

            string? target;
            TargetKind kind;

            if (explicitTarget.Success)
            {
                target = Unwrap(explicitTarget.Groups["name"].Value);
                kind = TargetKind.Explicit;
            }
            else if (ImplicitTargetPattern.IsMatch(BlankQuoted(prefix)))
            {
                // A bare JOIN or CONCATENATE with no known last fresh table cannot be placed and
                // is unclassified.
                if (_lastFresh == null)
                {
                    Unclassified("JOIN");
                    return;
                }

                target = _lastFresh;
                kind = TargetKind.Implicit;
            }
            else
            {
                target = label;
                kind = label == null ? TargetKind.None : TargetKind.Fresh;
            }

            if (string.IsNullOrWhiteSpace(target) && pending != null)
            {
                target = pending.Value.Target;
                kind = pending.Value.Kind;
                mapping |= pending.Value.Mapping;
            }

            // Maps named in ApplyMap calls become reads, so their feeds flow into the target.
            var applyMaps = ApplyMapReference.Matches(body).Select(m => m.Groups["name"].Value.Trim()).ToList();

            if (pending != null)
                applyMaps.AddRange(pending.Value.ApplyMaps);

            // A statement counts as SQL when its keyword is SELECT or SQL appears among the prefix
            // words; the explicit-target group is removed first, so a table named SQL in
            // parentheses is not counted.
            var sql = keyword.Success && keyword.Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                || ExplicitTargetPattern.Replace(BlankQuoted(prefix), " ")
                    .Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
                    .Any(w => w.Equals("SQL", StringComparison.OrdinalIgnoreCase));

            // A load with no source of its own takes the next statement as its source.
            if (!sql && !SourceClause.IsMatch(blanked))
            {
                // A sourceless load with an unresolved variable cannot be carried forward and is
                // gated instead.
                if (QlikSenseOnPremLineage.HasUnresolvedVariable(body))
                {
                    Result.CountUnresolved(body);
                    Result.Untrackable = true;
                    Gate("unresolved load source");
                    return;
                }

                // The load waits for the next statement to supply its source; a bare JOIN right
                // after it has no target.
                _pending = (target, kind, mapping, applyMaps);
                _lastFresh = null;
                return;
            }

            var sources = new HashSet<QlikLineageRef>();
            var reads = new List<string>(applyMaps);

            if (sql)
            {
                var query = keyword.Success && keyword.Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase) ? body[keyword.Index..] : body;
                var pastVariables = QlikSenseOnPremLineage.HasUnresolvedVariable(query);
                var tables = pastVariables ? QlikSenseOnPremLineage.AllTablesPastVariables(query) : QlikSenseOnPremLineage.AllTablesOf(query);

                // A null table list means the query could not be read; the load is recorded with
                // no sources.
                if (tables == null)
                {
                    Result.CountUnresolved(query);
                    Result.UnresolvedSources++;
                    Result.Loads.Add(new QlikScriptLoad([], true, false));
                }
                else
                {
                    if (pastVariables)
                        Result.SourcesPastVariables++;

                    var refs = new List<QlikLineageRef>();

                    foreach (var (tableRef, database, table) in tables)
                    {
                        var source = new QlikLineageRef(QlikSourceKind.LibConnection, _connection, null, tableRef, database, table);
                        refs.Add(source);
                        sources.Add(source);
                    }

                    // A query with no detected tables is still recorded, with a connection-only
                    // reference.
                    Result.Loads.Add(new QlikScriptLoad(
                        refs.Count > 0 ? refs : [new QlikLineageRef(QlikSourceKind.LibConnection, _connection, null, null, null, null)],
                        false,
                        false));
                }
            }
            else
            {
                var resident = ResidentClause.Match(blanked);

                if (resident.Success)
                {
                    var name = resident.Groups["name"];
                    // Offsets from the blanked text index the original body, because BlankQuoted
                    // keeps the length; this recovers a quoted resident name.
                    reads.Add(Unwrap(body.Substring(name.Index, name.Length)));
                }
                else
                {
                    var from = FromFile.Match(blanked);

                    if (from.Success)
                    {
                        var group = from.Groups["path"];
                        var path = QlikSenseOnPremLineage.StripFileSpec(Unwrap(body.Substring(group.Index, group.Length)));
                        var source = QlikSenseOnPremLineage.Parse(path, null);

                        // Only file paths and library files are recorded as sources; any other
                        // parsed kind is recorded with no sources.
                        if (QlikSenseOnPremLineage.HasUnresolvedVariable(path))
                        {
                            Result.CountUnresolved(path);
                            Result.UnresolvedSources++;
                            Result.Loads.Add(new QlikScriptLoad([], true, false));
                        }
                        else if (source.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile)
                        {
                            sources.Add(source);
                            Result.Loads.Add(new QlikScriptLoad([source], false, false));
                        }
                        else
                        {
                            Result.Loads.Add(new QlikScriptLoad([], true, false));
                        }
                    }
                }
            }

            Result.AllSources.UnionWith(sources);

            // Only a labelled, non-mapping fresh load can be the target of a later bare JOIN or
            // CONCATENATE.
            _lastFresh = kind == TargetKind.Fresh && !mapping && !string.IsNullOrWhiteSpace(target) ? target : null;

            // An unlabelled load's sources still count in AllSources but feed no table.
            if (string.IsNullOrWhiteSpace(target))
            {
                Gate("unlabelled load");
                return;
            }

            // Loading a fresh table under a name already in use makes its feeds ambiguous.
            if (kind == TargetKind.Fresh && _feeds.ContainsKey(target))
                _tainted.Add(target);

            if (!_feeds.TryGetValue(target, out var feeds))
                _feeds[target] = feeds = new HashSet<QlikLineageRef>();

            feeds.UnionWith(sources);

            // Feeds of resident and ApplyMap tables are merged into the target, and so is their
            // taint; a table reading itself is skipped.
            foreach (var read in reads.Where(r => !string.Equals(r, target, StringComparison.Ordinal)))
            {
                if (_feeds.TryGetValue(read, out var readFeeds))
                    feeds.UnionWith(readFeeds);

                if (_tainted.Contains(read))
                    _tainted.Add(target);
            }
        }

        private bool DropOrRename(string verb, string rest)
        {
            // Returns false when the names cannot be read, and the caller then unclassifies the
            // statement.
            if (string.IsNullOrWhiteSpace(rest) || QlikSenseOnPremLineage.HasUnresolvedVariable(rest))
            {
                Result.CountUnresolved(rest);
                return false;
            }

            // Names are split without unwrapping so RenamePair still sees the delimiters.
            var names = SplitNames(rest, unwrap: false).Select(n => n.Trim()).ToList();

            if (names.Any(string.IsNullOrEmpty))
                return false;

            if (verb.Equals("DROP", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var table in names.Select(Unwrap))
                {
                    // A dropped table loses both its feeds and its taint, so reloading it later is
                    // not ambiguous.
                    _feeds.Remove(table);
                    _tainted.Remove(table);
                }

                return true;
            }

            var pairs = names.Select(n => RenamePair.Match(n)).ToList();

            if (pairs.Any(p => !p.Success))
                return false;

            foreach (var pair in pairs)
            {
                var from = Unwrap(pair.Groups["from"].Value);
                var to = Unwrap(pair.Groups["to"].Value);
                // `RENAME TABLE A TO B` moves A's feeds and taint to B; renaming a table with no
                // known feeds taints B.
                var tainted = _tainted.Remove(from);

                if (_feeds.Remove(from, out var feeds))
                {
                    _feeds[to] = feeds;

                    if (tainted)
                        _tainted.Add(to);
                    else
                        _tainted.Remove(to);
                }
                else
                {
                    _feeds.Remove(to);
                    _tainted.Add(to);
                }
            }

            return true;
        }

        private void AddStore(string statement, string? refusal)
        {
            // An unreadable STORE adds `*`, which in Finish refuses every stored file.
            var store = WalkStoreStatement.Match(statement);

            if (!store.Success)
            {
                Gate("unreadable STORE");
                Result.UnreadableStores++;
                _unreadableStorePatterns.Add("*");
                return;
            }

            var table = Unwrap(store.Groups["table"].Value);
            var path = QlikSenseOnPremLineage.StripFileSpec(Unwrap(store.Groups["path"].Value));

            // An unresolved path or table adds the path's file-name pattern, so only stores with
            // matching file names are refused later.
            if (string.IsNullOrWhiteSpace(path) || QlikSenseOnPremLineage.HasUnresolvedVariable(path)
                || string.IsNullOrWhiteSpace(table) || QlikSenseOnPremLineage.HasUnresolvedVariable(table))
            {
                Result.CountUnresolved(path);
                Result.CountUnresolved(table);
                Result.UnresolvedStores++;
                _unreadableStorePatterns.Add(string.IsNullOrWhiteSpace(path) ? "*" : FileNamePattern(path));
                return;
            }

            // A refusal from the caller takes priority; otherwise a tainted table is refused, and
            // a refused store carries no feeds.
            refusal ??= _tainted.Contains(table) ? "table name reloaded without a DROP" : null;

            // The current load count is recorded with the store, placing it among the loads seen
            // so far.
            Result.Stores.Add(new QlikScriptStoredFile(
                table,
                path,
                refusal == null && _feeds.TryGetValue(table, out var feeds) ? feeds.ToList() : new List<QlikLineageRef>(),
                refusal,
                Result.Loads.Count));
        }

        /// <summary>
        /// Finds THEN on an IF or ELSEIF line so the inline statement after it can be judged.
        /// </summary>
        private static readonly Regex ThenWord = new(
            @"\bTHEN\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // An open control block and whether anything in it touched a table.
        private sealed class BlockFrame
        {
            /// <summary>
            /// Feature is the block's family name, compared with the closer's family in CloseBlock.
            /// </summary>
            public BlockFrame(string feature)
            {
                Feature = feature;
            }

            public string Feature { get; }
            public bool Touched { get; set; }
        }

        // A recorded SUB definition: its parameters and the pieces of its body.
        private sealed class SubBody
        {
            /// <summary>
            /// Null when the definition line could not be read; such a body is never registered.
            /// </summary>
            public string? Name { get; init; }
            public List<string> Parameters { get; } = [];
            public List<string> Pieces { get; } = [];
            public string? Unsupported { get; set; }
        }

        /// <summary>
        /// None is an unlabelled load. Fresh is a labelled new table. Explicit is named in
        /// CONCATENATE or JOIN parentheses. Implicit is the last fresh table, used by a bare JOIN
        /// or CONCATENATE.
        /// </summary>
        private enum TargetKind
        {
            None,
            Fresh,
            Explicit,
            Implicit,
        }
    }
}
