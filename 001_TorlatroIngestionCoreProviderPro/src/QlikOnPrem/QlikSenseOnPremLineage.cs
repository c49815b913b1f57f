using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Reads the lineage texts an app's engine and QVD headers give: the discriminator of a load, the SQL it ran, the
/// connection string behind it. Every helper is pure; none reaches the engine.
/// </summary>
internal static class QlikSenseOnPremLineage
{
    private const string SourceKeyPrefix = "core_qlik_sense_enterprise:source:";

    /// <summary>Words that end a table reference instead of naming its alias.</summary>
    private static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "GROUP", "ORDER", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON",
        "UNION", "EXCEPT", "INTERSECT", "MINUS", "LIMIT", "OFFSET", "FETCH", "WITH", "FOR", "WINDOW", "QUALIFY",
        "NATURAL", "USING", "INTO", "SELECT", "FROM", "AS", "TABLESAMPLE", "PIVOT", "UNPIVOT", "LATERAL", "APPLY"
    };

    /// <summary>File types a Qlik load reads; a dotted name ending in one is a file, not schema.table.</summary>
    private static readonly HashSet<string> FileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "qvd", "qvx", "qvw", "qvf", "csv", "txt", "tsv", "tab", "xls", "xlsx", "xlsm", "xml", "json", "parquet", "htm", "html", "dat", "prn"
    };

    /// <summary>Statements whose first word runs no query that hands rows back.</summary>
    private static readonly HashSet<string> NoRowVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "CREATE", "DROP", "ALTER", "GRANT", "REVOKE", "SET", "LET",
        "USE", "DECLARE", "STORE", "RENAME", "COMMENT"
    };

    private static readonly Regex TableKeyword = new(@"\b(?:FROM|JOIN)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CteName = new(
        @"(?:\bWITH\s+(?:RECURSIVE\s+)?|,\s*)(?<name>\[[^\]]+\]|""[^""]+""|`[^`]+`|[\p{L}_][\w$#@]*)\s*(?:\([^()]*\)\s*)?AS\s*(?:(?:NOT\s+)?MATERIALIZED\s*)?\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LibConnect = new(
        @"^LIB\s+CONNECT\s+TO\s+(?<name>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    private static readonly Regex ConnectPrefix = new(
        @"^(?:(?:OLEDB|ODBC|CUSTOM)\s+)?CONNECT\d*\s+TO\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Keyword = new(@"^(?<word>INLINE|RESIDENT|AUTOGENERATE)\b\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    /// <summary>Keys that mark a text as a connection string rather than a name or a path.</summary>
    private static readonly HashSet<string> ConnectionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "provider", "driver", "dsn", "data source", "server", "host", "database", "initial catalog", "dbq", "dbname",
        "account", "hostname", "connectstring"
    };

    /// <summary>
    /// Classifies one load by its discriminator: INLINE, RESIDENT and AUTOGENERATE by keyword, lib:// as a library
    /// connection (with a path: a library file), a path as a file, anything else Unknown. A database load also takes
    /// its first table from the statement.
    /// </summary>
    public static QlikLineageRef Parse(string? discriminator, string? statement)
    {
        var text = Bare(discriminator);
        // A STORE entry names what the reload wrote, not a source it read.
        if (QlikQvdHeaderReader.IsStore(text))
            return new QlikLineageRef(QlikSourceKind.Unknown, null, null, null, null, null);
        if (text.Length == 0)
            return WithStatementTable(new QlikLineageRef(QlikSourceKind.Unknown, null, null, null, null, null), statement);

        var keyword = Keyword.Match(text);
        if (keyword.Success)
        {
            var word = keyword.Groups["word"].Value.ToUpperInvariant();
            var rest = Unwrap(keyword.Groups["rest"].Value.Trim().TrimEnd(';').Trim());
            return word switch
            {
                "RESIDENT" => new QlikLineageRef(QlikSourceKind.Resident, null, null, null, null, rest.Length == 0 ? null : rest),
                "INLINE" => new QlikLineageRef(QlikSourceKind.Inline, null, null, null, null, null),
                _ => new QlikLineageRef(QlikSourceKind.Autogenerate, null, null, null, null, null)
            };
        }

        var libConnect = LibConnect.Match(text);
        if (libConnect.Success)
            return WithStatementTable(
                new QlikLineageRef(QlikSourceKind.LibConnection, Unwrap(libConnect.Groups["name"].Value.Trim().TrimEnd(';')), null, null, null, null),
                statement);

        var path = StripFileSpec(Unwrap(text));
        if (path.StartsWith("lib://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = path[6..];
            var slash = rest.IndexOfAny(['/', '\\']);
            var connection = (slash < 0 ? rest : rest[..slash]).Trim();
            var file = slash < 0 ? "" : rest[(slash + 1)..].TrimStart('/', '\\');
            if (file.Length == 0)
                return WithStatementTable(new QlikLineageRef(QlikSourceKind.LibConnection, connection, null, null, null, null), statement);
            return new QlikLineageRef(QlikSourceKind.LibFile, connection, file, null, null, FileName(file));
        }

        return LooksLikePath(path)
            ? new QlikLineageRef(QlikSourceKind.FilePath, null, path, null, null, FileName(path))
            : WithStatementTable(new QlikLineageRef(QlikSourceKind.Unknown, null, null, null, null, null), statement);
    }

    private static QlikLineageRef WithStatementTable(QlikLineageRef reference, string? statement)
    {
        if (string.IsNullOrWhiteSpace(statement)) return reference;
        var tables = AllTablesOf(statement);
        return tables is { Count: > 0 }
            ? reference with { Database = tables[0].Database, Schema = tables[0].Schema, Table = tables[0].Table }
            : reference;
    }

    /// <summary>The discriminator without surrounding braces and a closing semicolon.</summary>
    private static string Bare(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length >= 2 && value[0] == '{' && value[^1] == '}')
            value = value[1..^1].Trim();
        return value.TrimEnd(';').Trim();
    }

    private static string Unwrap(string value)
    {
        var text = value.Trim();
        if (text.Length >= 2
            && (text[0] == '[' && text[^1] == ']' || text[0] == '"' && text[^1] == '"' || text[0] == '\'' && text[^1] == '\''
                || text[0] == '`' && text[^1] == '`'))
            return text[1..^1].Trim();
        return text;
    }

    /// <summary>A path has a separator, or a last segment with a file extension.</summary>
    private static bool LooksLikePath(string text)
    {
        if (text.Length == 0 || text.Contains('=')) return false;
        if (text.Contains('/') || text.Contains('\\')) return true;
        var dot = text.LastIndexOf('.');
        return dot > 0 && dot < text.Length - 1 && text[(dot + 1)..].All(char.IsLetterOrDigit);
    }

    private static string FileName(string path)
    {
        var slash = path.LastIndexOfAny(['/', '\\']);
        return path[(slash + 1)..].Trim();
    }

    /// <summary>
    /// Cuts a trailing format spec such as "(qvd)" or "(txt, utf8, embedded labels)" off a path. A closing
    /// parenthesis of a variable, "$(vFile)", is left alone.
    /// </summary>
    public static string StripFileSpec(string path)
    {
        var text = path.Trim();
        if (!text.EndsWith(')')) return text;

        var depth = 0;
        for (var i = text.Length - 1; i >= 0; i--)
        {
            if (text[i] == ')') depth++;
            else if (text[i] == '(' && --depth == 0)
            {
                if (i == 0 || text[i - 1] == '$') return text;
                return text[..i].TrimEnd();
            }
        }
        return text;
    }

    /// <summary>
    /// The key a file is matched by across apps, scripts and headers: its name without folder and extension,
    /// lower-cased. "lib://Data/Sales/Orders.qvd", "C:\x\orders.QVD" and the table "Orders" all give "orders".
    /// </summary>
    public static string? FileStemKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var name = FileName(StripFileSpec(Unwrap(path)));
        var dot = name.LastIndexOf('.');
        var stem = (dot > 0 ? name[..dot] : name).Trim();
        return stem.Length == 0 ? null : stem.ToLowerInvariant();
    }

    public static bool HasUnresolvedVariable(string? text) =>
        text is not null && text.Contains("$(", StringComparison.Ordinal);

    /// <summary>The name of every "$(name)" left in the text, once per occurrence.</summary>
    public static IEnumerable<string> UnresolvedVariableNames(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var at = text.IndexOf("$(", StringComparison.Ordinal);
        while (at >= 0)
        {
            var start = at + 2;
            var end = start;
            while (end < text.Length && text[end] is not (')' or '(' or '=' or ',') && !char.IsWhiteSpace(text[end])) end++;
            var name = text[start..end];
            yield return name.Length == 0 ? "(unnamed)" : name;
            at = text.IndexOf("$(", start, StringComparison.Ordinal);
        }
    }

    /// <summary>The most frequent names as "name xN", highest first, with the rest counted.</summary>
    public static string TopCounts(IReadOnlyDictionary<string, int> counts, int top)
    {
        var listed = counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal).Take(top)
            .Select(c => $"{c.Key} x{c.Value}");
        var more = counts.Count - top;
        return string.Join(", ", listed) + (more > 0 ? $" (+{more} more)" : "");
    }

    /// <summary>
    /// The physical tables a SQL statement reads: every FROM and JOIN reference, CTE names left out, each table
    /// once. A statement that reads no rows gives none.
    /// </summary>
    public static List<(string? Database, string? Schema, string? Table)>? AllTablesOf(string? sql)
    {
        var tables = new List<(string? Database, string? Schema, string? Table)>();
        if (string.IsNullOrWhiteSpace(sql) || ReadsNoRows(sql)) return tables;

        var ctes = CteNamesOf(sql);
        foreach (var (_, _, database, schema, table) in TableReferencesOf(sql))
        {
            if (table is null || database is null && schema is null && ctes.Contains(table)) continue;
            if (!tables.Any(t => SameName(t.Database, database) && SameName(t.Schema, schema) && SameName(t.Table, table)))
                tables.Add((database, schema, table));
        }
        return tables;
    }

    /// <summary>
    /// The tables of a statement that still holds variables. Null when a table reference itself is a variable,
    /// since which table it reads is not known.
    /// </summary>
    public static List<(string? Database, string? Schema, string? Table)>? AllTablesPastVariables(string? sql)
    {
        var tables = AllTablesOf(sql);
        return tables is not null && tables.Any(t => HasUnresolvedVariable($"{t.Database}|{t.Schema}|{t.Table}")) ? null : tables;
    }

    private static bool SameName(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every table reference after a FROM or JOIN: its offset, the offset of the keyword, and its database, schema
    /// and table parts (a one-part name has only the table, a two-part one the schema too). Subqueries, file paths
    /// and references followed by a format spec are skipped.
    /// </summary>
    public static IEnumerable<(int Offset, int KeywordOffset, string? Database, string? Schema, string? Table)> TableReferencesOf(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        foreach (var keyword in TableKeywordsOf(text))
        {
            var at = keyword + 4;
            while (true)
            {
                at = SkipSpace(text, at);
                var start = at;
                var parts = ReadName(text, ref at);
                if (parts.Count == 0) break;

                var next = SkipSpace(text, at);
                var isFile = next < text.Length && text[next] is '(' or ':' or '/' or '\\'
                             || parts.Count > 1 && FileExtensions.Contains(parts[^1]);
                if (!isFile && parts.Count <= 3)
                {
                    var table = parts[^1];
                    var schema = parts.Count >= 2 ? parts[^2] : null;
                    var database = parts.Count == 3 ? parts[0] : null;
                    yield return (start, keyword, database, schema, table);
                }

                // An alias, with or without AS, then a comma for a further table.
                at = SkipSpace(text, at);
                var word = PeekWord(text, at);
                if (word.Length > 0 && word.Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    at = SkipSpace(text, at + 2);
                    word = PeekWord(text, at);
                }
                if (word.Length > 0 && !ClauseWords.Contains(word))
                    at = SkipSpace(text, at + word.Length);
                if (at < text.Length && text[at] == ',')
                {
                    at++;
                    continue;
                }
                break;
            }
        }
    }

    /// <summary>Offsets of the FROM and JOIN keywords outside quotes and comments.</summary>
    public static IEnumerable<int> TableKeywordsOf(string? statement)
    {
        if (string.IsNullOrEmpty(statement)) yield break;
        var blanked = BlankQuoted(statement);
        foreach (Match match in TableKeyword.Matches(blanked))
            yield return match.Index;
    }

    /// <summary>The names a WITH clause defines, compared without case.</summary>
    public static HashSet<string> CteNamesOf(string? statement)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(statement) || statement.IndexOf("WITH", StringComparison.OrdinalIgnoreCase) < 0) return names;
        foreach (Match match in CteName.Matches(BlankQuoted(statement, keepIdentifiers: true)))
            names.Add(Unwrap(match.Groups["name"].Value));
        return names;
    }

    /// <summary>
    /// True when the statement hands no rows back: its first word, after a label and a SQL prefix, writes, defines or
    /// sets rather than reads.
    /// </summary>
    public static bool ReadsNoRows(string? statement)
    {
        if (string.IsNullOrWhiteSpace(statement)) return true;
        var at = SkipSpace(statement, 0);
        var word = PeekWord(statement, at);
        // A table label "Name:" before the statement.
        var afterWord = SkipSpace(statement, at + word.Length);
        if (word.Length > 0 && afterWord < statement.Length && statement[afterWord] == ':'
            && (afterWord + 1 >= statement.Length || statement[afterWord + 1] != '/'))
        {
            at = SkipSpace(statement, afterWord + 1);
            word = PeekWord(statement, at);
        }
        if (word.Equals("SQL", StringComparison.OrdinalIgnoreCase))
            word = PeekWord(statement, SkipSpace(statement, at + 3));
        return NoRowVerbs.Contains(word);
    }

    private static int SkipSpace(string text, int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        return at;
    }

    private static string PeekWord(string text, int at)
    {
        var end = at;
        while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
        return text[at..end];
    }

    /// <summary>Reads a dotted name; each part bare, bracketed, double-quoted or back-quoted. "$(v)" stays in a part.</summary>
    private static List<string> ReadName(string text, ref int at)
    {
        var parts = new List<string>();
        while (at < text.Length)
        {
            string? part = null;
            var c = text[at];
            if (c is '[' or '"' or '`')
            {
                var close = c == '[' ? ']' : c;
                var end = text.IndexOf(close, at + 1);
                if (end < 0) break;
                part = text[(at + 1)..end];
                at = end + 1;
            }
            else
            {
                var end = at;
                while (end < text.Length)
                {
                    if (text[end] == '$' && end + 1 < text.Length && text[end + 1] == '(')
                    {
                        var close = text.IndexOf(')', end);
                        if (close < 0) break;
                        end = close + 1;
                    }
                    else if (char.IsLetterOrDigit(text[end]) || text[end] is '_' or '$' or '#' or '@') end++;
                    else break;
                }
                if (end == at) break;
                part = text[at..end];
                at = end;
            }
            parts.Add(part.Trim());
            if (at < text.Length && text[at] == '.')
            {
                at++;
                continue;
            }
            break;
        }
        return parts;
    }

    /// <summary>
    /// The text with quoted literals, comments and (unless kept) quoted identifiers blanked to spaces, so offsets
    /// still line up with the original.
    /// </summary>
    private static string BlankQuoted(string text, bool keepIdentifiers = false)
    {
        var chars = text.ToCharArray();
        var i = 0;
        while (i < chars.Length)
        {
            var c = chars[i];
            if (c == '-' && i + 1 < chars.Length && chars[i + 1] == '-' || c == '/' && i + 1 < chars.Length && chars[i + 1] == '/'
                && (i == 0 || chars[i - 1] != ':'))
            {
                while (i < chars.Length && chars[i] != '\n') chars[i++] = ' ';
                continue;
            }
            if (c == '/' && i + 1 < chars.Length && chars[i + 1] == '*')
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? chars.Length : end + 2;
                while (i < end) chars[i++] = ' ';
                continue;
            }
            if (c == '\'')
            {
                var end = text.IndexOf('\'', i + 1);
                end = end < 0 ? chars.Length : end + 1;
                while (i < end) chars[i++] = ' ';
                continue;
            }
            if (!keepIdentifiers && c is '"' or '[' or '`')
            {
                // Identifiers keep their delimiters so a FROM before them still has its name after it.
                var end = text.IndexOf(c == '[' ? ']' : c, i + 1);
                end = end < 0 ? chars.Length : end;
                for (var j = i + 1; j < end; j++) chars[j] = 'x';
                i = end + 1;
                continue;
            }
            i++;
        }
        return new string(chars);
    }

    /// <summary>The table-level crosswalk key "DB|SCHEMA|TABLE", upper-cased; null unless all three are known.</summary>
    public static string? CrosswalkKey(string? database, string? schema, string? table) =>
        string.IsNullOrEmpty(database) || string.IsNullOrEmpty(schema) || string.IsNullOrEmpty(table)
            ? null
            : $"{database}|{schema}|{table}".ToUpperInvariant();

    /// <summary>The column crosswalk key "DB|SCHEMA|TABLE|FIELD|#|col"; null unless the table has a key.</summary>
    public static string? ColumnCrosswalkKey(string? database, string? schema, string? table, string? field) =>
        CrosswalkKey(database, schema, table) is { } tableKey && !string.IsNullOrEmpty(field)
            ? $"{tableKey}|{field.ToUpperInvariant()}|#|col"
            : null;

    /// <summary>
    /// The key of the source node a reference stands for: its kind and its identifying parts, lower-cased, so the same
    /// table or file reached in another spelling lands on one node.
    /// </summary>
    public static string SourceTableKey(QlikLineageRef reference)
    {
        var identity = reference.Kind switch
        {
            QlikSourceKind.LibConnection => $"{reference.ConnectionName}|{reference.Database}|{reference.Schema}|{reference.Table}",
            QlikSourceKind.LibFile => $"{reference.ConnectionName}|{reference.Path?.Replace('\\', '/').TrimStart('/')}",
            QlikSourceKind.FilePath => reference.Path?.Trim().Replace('/', '\\') ?? "",
            _ => reference.QualifiedName
        };
        return SourceKeyPrefix + reference.Kind.ToString().ToLowerInvariant() + ":" + identity.ToLowerInvariant();
    }

    /// <summary>
    /// What a discriminator names when it may be a connection: its bare text, with a LIB CONNECT TO or a lib:// prefix
    /// taken off. Null for an empty text.
    /// </summary>
    public static string? ConnectionNameCandidate(string? discriminator)
    {
        var text = Bare(discriminator);
        var libConnect = LibConnect.Match(text);
        if (libConnect.Success) text = libConnect.Groups["name"].Value.Trim().TrimEnd(';');
        text = Unwrap(text);
        if (text.StartsWith("lib://", StringComparison.OrdinalIgnoreCase))
        {
            text = text[6..];
            var slash = text.IndexOfAny(['/', '\\']);
            if (slash >= 0) text = text[..slash];
        }
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>True for a "key=value;" connection string with at least one key a database connection uses.</summary>
    public static bool IsInlineConnectionString(string? candidate) =>
        !string.IsNullOrWhiteSpace(candidate) && Pairs(candidate).Keys.Any(ConnectionKeys.Contains);

    private static Dictionary<string, string> Pairs(string connectionString)
    {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = ConnectPrefix.Replace(connectionString.Trim(), "");
        text = Unwrap(text.TrimEnd(';').Trim());
        foreach (var part in text.Split(';'))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var key = part[..eq].Trim().ToLowerInvariant();
            if (key.Length == 0 || !key.All(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '_' or '.')) continue;
            pairs.TryAdd(key, part[(eq + 1)..].Trim().Trim('{', '}', '"', '\''));
        }
        return pairs;
    }

    /// <summary>
    /// The database a connection reaches: its system, host and default database, read from its connection string.
    /// An Oracle TNS alias (DBQ) or EZConnect service stands in for the database and is marked as such.
    /// </summary>
    public static QlikConnectionTarget ParseConnectionString(string? connectionString, string? connectionType)
    {
        if (string.Equals(connectionType, "folder", StringComparison.OrdinalIgnoreCase))
            return new QlikConnectionTarget("folder", null, null);
        if (string.IsNullOrWhiteSpace(connectionString))
            return new QlikConnectionTarget(SystemOf(connectionType, null, null), null, null);

        var pairs = Pairs(connectionString);
        var provider = pairs.GetValueOrDefault("provider");
        var driver = pairs.GetValueOrDefault("driver");
        var system = SystemOf(connectionType, provider, driver);
        var host = First(pairs, "host", "server", "hostname", "account", "data source", "address", "addr");
        var database = First(pairs, "database", "initial catalog", "dbname", "db", "catalog", "defaultdatabase", "schema");
        var fromAlias = false;

        if (system == "oracle" && database is null)
        {
            var alias = First(pairs, "dbq", "data source", "service name", "servicename", "sid");
            if (alias is not null)
            {
                // EZConnect: host[:port]/service.
                var slash = alias.IndexOf('/');
                if (slash > 0 && !alias.Contains('('))
                {
                    host = alias[..slash].Split(':')[0];
                    database = alias[(slash + 1)..];
                }
                else
                {
                    database = alias;
                    if (host == alias) host = null;
                }
                fromAlias = database.Length > 0;
            }
        }
        else if (host is null && pairs.TryGetValue("dbq", out var file))
        {
            database = file;
        }

        return new QlikConnectionTarget(system, string.IsNullOrEmpty(host) ? null : host,
            string.IsNullOrEmpty(database) ? null : database, fromAlias);
    }

    private static string? First(Dictionary<string, string> pairs, params string[] keys)
    {
        foreach (var key in keys)
            if (pairs.TryGetValue(key, out var value) && value.Length > 0) return value;
        return null;
    }

    /// <summary>The database flavour named by the provider, the driver or the connection type, lower-case.</summary>
    private static string SystemOf(string? connectionType, string? provider, string? driver)
    {
        var text = $"{driver} {provider} {connectionType}".ToLowerInvariant();
        if (text.Contains("sqlserver") || text.Contains("sql server") || text.Contains("sqloledb") || text.Contains("sqlncli")
            || text.Contains("msoledbsql") || text.Contains("mssql") || text.Contains("azure sql")) return "sqlserver";
        if (text.Contains("oracle") || text.Contains("oraoledb")) return "oracle";
        if (text.Contains("postgre")) return "postgresql";
        if (text.Contains("mysql") || text.Contains("maria")) return "mysql";
        if (text.Contains("snowflake")) return "snowflake";
        if (text.Contains("redshift")) return "redshift";
        if (text.Contains("teradata")) return "teradata";
        if (text.Contains("db2")) return "db2";
        if (text.Contains("hana")) return "hana";
        if (text.Contains("bigquery")) return "bigquery";
        if (text.Contains("databricks") || text.Contains("spark")) return "databricks";
        if (text.Contains("access") || text.Contains("jet.oledb") || text.Contains("ace.oledb")) return "access";
        if (text.Contains("oledb")) return "oledb";
        if (text.Contains("odbc")) return "odbc";
        var type = connectionType?.Trim();
        return string.IsNullOrEmpty(type) ? "unknown" : type.ToLowerInvariant();
    }
}
