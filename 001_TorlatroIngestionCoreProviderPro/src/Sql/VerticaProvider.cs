using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Vertica.Data.VerticaClient;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Scopes metadata queries to the configured schemas and turns procedure-definition markers into
/// bodies exported by EXPORT_OBJECTS; databases are not iterated, only the one the connection
/// targets.
/// </summary>
public sealed class VerticaProvider : SqlAbstractProvider<VerticaConnection, VerticaDataReader, VerticaTransaction>, IQueryScopeProvider
{
    public const string Key = "core_vertica";
    private readonly VerticaProviderConnectionOptions _connectionOptions;
    private readonly ILogger<VerticaProvider> _logger;

    public VerticaProvider(VerticaProviderConnectionOptions connectionOptions,
        DatabaseProviderSettings settings, ILogger<VerticaProvider>? logger = null)
    {
        _connectionOptions = connectionOptions;
        Settings = settings;
        _logger = logger ?? NullLogger<VerticaProvider>.Instance;
    }

    public override bool IterateDatabases => false;

    public override DatabaseProviderSettings Settings { get; }

    public override async Task Open(CancellationToken ct = default)
    {
        //A schema filter that names no visible schema fails here, where the
        //connection is in hand; the connection is closed again on failure.
        await base.Open(ct);

        try
        {
            await VerifySchemaScope(ct);
        }
        catch
        {
            await Close();

            throw;
        }
    }

    //The configured schemas, resolved against the configured databases and
    //the database the connection targets.
    private IReadOnlyList<string> ScopedSchemas()
        => VerticaSchemaScope.SchemasFor(Settings.Schemas,
            Settings.Databases.Append(_connectionOptions.Database));

    //Checks the configured schemas against the non-system schemata the
    //connected user can see.
    private async Task VerifySchemaScope(CancellationToken ct)
    {
        // The connection's own database is appended to the configured databases, so schema names
        // qualified with it resolve as well.
        var schemas = ScopedSchemas();

        // With no schema filter configured there is nothing to verify, and every visible schema
        // stays in scope.
        if (schemas.Count == 0)
            return;

        var visible = new List<string>();

        await FetchQueryCancellable(
            "SELECT schema_name FROM v_catalog.schemata " +
            "WHERE is_system_schema = false " +
            "AND schema_name NOT IN ('v_catalog', 'v_monitor', 'v_internal', " +
            "'v_internal_tables', 'v_txtindex', 'v_func', 'v_secret_managers')",
            row =>
            {
                // Null or empty schema names are skipped so they can never satisfy a configured
                // schema.
                if (row[0]?.ToString() is { Length: > 0 } name)
                    visible.Add(name);

                return Task.CompletedTask;
            },
            null, ct);

        // Any configured schema absent from the visible list fails the open, rather than yielding
        // a silently empty scan.
        var missing = VerticaSchemaScope.Missing(schemas, visible);

        if (missing.Count > 0)
            throw new InvalidOperationException(
                VerticaSchemaScope.MissingMessage(missing, _connectionOptions.Database));
    }

    //Narrows a metadata query to the configured schemas. A query without a
    //system-schema filter passes through unchanged.
    private bool _schemaScopeLogged;

    public string ScopeQuery(string queryText, string database)
    {
        var schemas = ScopedSchemas();

        if (schemas.Count == 0)
            return queryText;

        // The scope is logged once per provider instance, not on every query it rewrites.
        if (!_schemaScopeLogged)
        {
            _schemaScopeLogged = true;

            _logger.LogInformation(
                "Vertica: scan limited to schema(s): {Schemas}", string.Join(", ", schemas));
        }

        // Queries without the system-schema filter that TryInject looks for are returned unchanged
        // and run unscoped.
        if (VerticaSchemaScope.TryInject(queryText, schemas, out var scoped))
            return scoped;

        _logger.LogInformation(
            "Vertica: query has no system-schema filter, so the schema scope " +
            "does not apply to it (expected only for the database query)");

        return queryText;
    }

    protected override async Task<VerticaConnection> OpenConnection(CancellationToken ct)
    {
        var connectionBuilder = new StringBuilder();

        // Each property is written as "key=value", the value quoted where needed, so ';' or '='
        // inside a value is kept as data.
        foreach (var (key, value) in _connectionOptions.GetConnectionStringProperties())
            DbConnectionStringBuilder.AppendKeyValuePair(connectionBuilder, key, value);

        var connection = new VerticaConnection(connectionBuilder.ToString());

        try
        {
            await connection.OpenAsync(ct);
        }
        catch (Exception e)
        {
            // The driver's message and up to two inner messages are folded into one text, because
            // the original exception is not kept as the inner exception.
            throw new Exception(
                $"Cannot open connection to Vertica: {e.Message} {e.InnerException?.Message} {e.InnerException?.InnerException?.Message}");
        }

        return connection;
    }

    protected override DbCommand CreateCommand()
    {
        var command = Connection.CreateCommand();
        // Every command, including the EXPORT_OBJECTS calls, gets the configured timeout.
        command.CommandTimeout = _connectionOptions.CommandTimeout;

        return command;
    }

    //Rows of a query that carries the procedure-definition marker column are
    //buffered so the marker can be resolved to the exported body before the
    //rows are handed on; all other queries stream straight through.
    public override async Task FetchQuery(string query, Func<object[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>>? setMetadata = null)
    {
        CheckConnection();

        List<object[]> buffered;
        int markerIndex;

        await using (var command = CreateCommand())
        {
            command.Transaction = Transaction!;
            command.CommandText = query;

            await using var reader = await command.ExecuteReaderAsync();

            setMetadata?.Invoke(GetMetadataColumns(reader));
            // The marker column is located by name, ignoring case, so its position in the query
            // does not matter.
            markerIndex = FindDefinitionColumn(reader);

            // Without the marker column, rows stream to the callback while the reader is open and
            // nothing is buffered.
            if (markerIndex < 0)
            {
                await foreach (var row in EnumerateReader(reader))
                    await setDataRow(row);

                return;
            }

            // Rows are buffered and the reader and command are disposed first, so the export
            // queries do not share the connection with an open reader.
            buffered = new List<object[]>();

            await foreach (var row in EnumerateReader(reader))
                buffered.Add(row);
        }

        await ResolveProcedureDefinitions(buffered, markerIndex);

        foreach (var row in buffered)
            await setDataRow(row);
    }

    private static int FindDefinitionColumn(DbDataReader reader)
    {
        for (var i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), ProcedureDefinitionColumn, StringComparison.OrdinalIgnoreCase))
                return i;

        return -1;
    }

    //Column in which the metadata queries carry a procedure's EXPORT_OBJECTS
    //scope; it is replaced by the exported body, or NULL when none is found.
    internal const string ProcedureDefinitionColumn = "DEFINITION_EXPORT_OBJECTS";

    /// <summary>
    /// Upper bound on the character length of one batched EXPORT_OBJECTS scope list; see
    /// ChunkScopes.
    /// </summary>
    private const int ScopeChunkBudget = 8000;

    private const string SignatureScopeKind = "scope";
    private const string SchemaScopeKind = "schema scope";

    /// <summary>
    /// When set, the EXPORT_OBJECTS SQL goes to this delegate instead of the connection.
    /// </summary>
    internal Func<string, Task<string?>>? ExportObjectsRunner { get; set; }

    //Resolves marked Procedure rows to their body exported by EXPORT_OBJECTS.
    //Rows whose scope cannot be matched exactly keep NULL.
    internal async Task ResolveProcedureDefinitions(IReadOnlyList<object[]> rows, int markerIndex)
    {
        var scopes = CollectScopes(rows, markerIndex);
        ProcedureBodyIndex index;

        try
        {
            index = await ExportProcedureBodies(scopes);
        }
        catch (Exception e)
        {
            //The whole export failed (connection trouble, server rejection of
            //the function): every Definition falls back to NULL rather than
            //blocking the report.
            _logger.LogWarning(e,
                "Vertica: procedure-body enrichment failed outright; all Definitions will be NULL");

            // A fresh index holds no blocks, so Find returns null for every scope.
            index = new ProcedureBodyIndex(scopes);
        }

        var unmatchedScopes = new List<string>();
        var ambiguousScopes = new List<string>();
        var resolved = 0;

        foreach (var row in rows)
        {
            // Rows too short to hold the marker are left untouched.
            if (markerIndex >= row.Length)
                continue;

            var scope = row[markerIndex] as string;

            //The marker is consumed unconditionally so every row ships NULL
            //unless a real body is found.
            row[markerIndex] = null;

            if (string.IsNullOrWhiteSpace(scope))
                continue;

            var (name, args) = SplitScope(scope);

            if (name.Length == 0)
            {
                //A scope whose qualified name will not split: no match is
                //possible.
                unmatchedScopes.Add(scope.Trim());

                continue;
            }

            var body = index.Find(name, args);

            if (body is null)
            {
                // An overloaded name that has blocks but no exact argument match is also reported
                // as ambiguous, and counted again among the unmatched.
                if (index.RefusedAsOverload(name))
                    ambiguousScopes.Add(scope.Trim());

                // The unmatched list records the normalized name, not the full scope.
                unmatchedScopes.Add(name);
            }
            else
            {
                row[markerIndex] = body;
                resolved++;
            }
        }

        if (ambiguousScopes.Count > 0)
            _logger.LogWarning(
                "Vertica: no exact signature match for {Count} overloaded procedure(s); " +
                "their Definition is NULL rather than a sibling overload's body: {Scopes}",
                ambiguousScopes.Count, string.Join(", ", ambiguousScopes));

        if (unmatchedScopes.Count > 0)
            _logger.LogWarning(
                "Vertica: EXPORT_OBJECTS returned no usable body for {UnmatchedCount} of {ScopeCount} " +
                "procedure(s) (parsed {BlockCount} CREATE PROCEDURE block(s)); their Definition is NULL: {Names}",
                unmatchedScopes.Count, scopes.Count, index.BlockCount,
                string.Join(", ", unmatchedScopes));
        else if (scopes.Count > 0)
            _logger.LogInformation(
                "Vertica: resolved {ResolvedCount}/{ScopeCount} procedure body/bodies via EXPORT_OBJECTS",
                resolved, scopes.Count);
    }

    //The distinct, trimmed scope strings carried by the marker, in first-seen
    //order.
    private static List<string> CollectScopes(IReadOnlyList<object[]> rows, int markerIndex)
    {
        var scopes = new List<string>();
        // Ordinal comparison: scopes differing only in case or inner spacing are exported
        // separately.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in rows)
        {
            if (markerIndex >= row.Length)
                continue;

            if (row[markerIndex] is not string scope)
                continue;

            var trimmed = scope.Trim();

            if (trimmed.Length == 0)
                continue;

            if (seen.Add(trimmed))
                scopes.Add(trimmed);
        }

        return scopes;
    }

    //Exports the signature scopes first; the schemas of scopes still
    //unresolved afterwards are exported once more as schema scopes.
    private async Task<ProcedureBodyIndex> ExportProcedureBodies(IReadOnlyList<string> scopes)
    {
        // The index is built from all catalog scopes up front, so overload counts cover every
        // procedure, including those exported later by schema.
        var index = new ProcedureBodyIndex(scopes);

        if (scopes.Count == 0)
            return index;

        await ExportScopes(scopes, index, SignatureScopeKind);

        // Procedures whose signature export found nothing are retried once per schema; scopes with
        // no schema prefix get no retry.
        var (unresolvedCount, unresolvedSchemas) = SchemasOfUnresolved(scopes, index);

        if (unresolvedSchemas.Count > 0)
        {
            _logger.LogInformation(
                "Vertica: {UnresolvedCount} of {ScopeCount} procedure scope(s) unresolved by signature; retrying via schema-scope EXPORT_OBJECTS for {SchemaCount} schema(s): {Schemas}",
                unresolvedCount, scopes.Count, unresolvedSchemas.Count,
                string.Join(", ", unresolvedSchemas));

            await ExportScopes(unresolvedSchemas, index, SchemaScopeKind);
        }

        return index;
    }

    private async Task ExportScopes(IReadOnlyList<string> scopes,
        ProcedureBodyIndex index, string scopeKind)
    {
        foreach (var chunk in ChunkScopes(scopes))
        {
            string? block;

            try
            {
                block = await ExportObjects(string.Join(", ", chunk));
            }
            catch (Exception e) when (scopeKind == SignatureScopeKind)
            {
                _logger.LogInformation(
                    "Vertica: batched EXPORT_OBJECTS failed for {Count} signature scope(s) ({Reason}); retrying them one at a time",
                    chunk.Count, e.Message);

                block = null;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e,
                    "Vertica: batched EXPORT_OBJECTS failed for {Count} {ScopeKind}(s); retrying them one at a time",
                    chunk.Count, scopeKind);

                block = null;
            }

            // A null export result, from failure or from a non-string scalar, leads to one export
            // per scope in the chunk.
            if (block is not null)
            {
                // Blocks from every pass go to one index; a repeated name and argument list
                // replaces the earlier body.
                index.AddAll(ParseProcedureBlocks(block));
            }
            else
            {
                foreach (var scope in chunk)
                {
                    try
                    {
                        var single = await ExportObjects(scope);

                        if (single is not null)
                            index.AddAll(ParseProcedureBlocks(single));
                    }
                    catch (Exception e) when (scopeKind == SignatureScopeKind)
                    {
                        //A single scope the server rejects stays unresolved;
                        //the schema-scope pass retries it.
                        _logger.LogInformation(
                            "Vertica: EXPORT_OBJECTS rejected signature scope {Scope} ({Reason}); the schema-scope pass retries it",
                            scope, e.Message);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e,
                            "Vertica: EXPORT_OBJECTS failed for {ScopeKind} {Scope}; it stays unresolved by this pass",
                            scopeKind, scope);
                    }
                }
            }
        }
    }

    private static (int Count, List<string> Schemas) SchemasOfUnresolved(
        IReadOnlyList<string> scopes, ProcedureBodyIndex index)
    {
        var count = 0;
        var schemas = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var scope in scopes)
        {
            var (name, args) = SplitScope(scope);

            if (name.Length > 0 && index.Find(name, args) is not null)
                continue;

            count++;

            //The schema is the qualification prefix of the routine name.
            var openParen = IndexOutsideQuotes(scope, '(');
            var namePart = openParen < 0 ? scope : scope[..openParen];
            var dot = namePart.LastIndexOf('.');
            // dot > 0 means a leading dot gives no schema.
            var schema = dot > 0 ? namePart[..dot].Trim() : string.Empty;

            if (schema.Length > 0 && seen.Add(schema))
                schemas.Add(schema);
        }

        return (count, schemas);
    }

    private async Task<string?> ExportObjects(string scopeList)
    {
        // Single quotes are doubled so the scope list stays inside the SQL string literal; an
        // empty first argument returns the export as a result rather than writing a file.
        var sql = "SELECT EXPORT_OBJECTS('', '" + scopeList.Replace("'", "''") + "', false)";

        if (ExportObjectsRunner is not null)
            return await ExportObjectsRunner(sql);

        CheckConnection();

        var command = CreateCommand();

        try
        {
            command.Transaction = Transaction!;
            command.CommandText = sql;

            var scalar = await command.ExecuteScalarAsync();

            return scalar as string;
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    //Greedily packs scopes (each counted with its ", " separator) into chunks
    //whose length stays within the budget. A single scope longer than the
    //budget still gets its own chunk.
    private static IEnumerable<List<string>> ChunkScopes(IReadOnlyList<string> scopes)
    {
        var current = new List<string>();
        var length = 0;

        foreach (var scope in scopes)
        {
            // The 2 counts the ", " separator; e.g. scopes of 3998 and 4000 chars cost 4000 + 4002
            // = 8002, so they go to separate chunks.
            var cost = scope.Length + 2;

            // The Count check lets a scope longer than the budget sit in a chunk of its own
            // instead of yielding an empty one.
            if (current.Count > 0 && length + cost > ScopeChunkBudget)
            {
                yield return current;
                current = new List<string>();
                length = 0;
            }

            current.Add(scope);
            length += cost;
        }

        if (current.Count > 0)
            yield return current;
    }

    //Split the export blob into one entry per CREATE [OR REPLACE] PROCEDURE
    //block: the routine's normalized name, its normalized argument list (the
    //overload discriminant) and its body text.
    private static List<(string Name, string Args, string Body)> ParseProcedureBlocks(string blob)
    {
        var blocks = new List<(string Name, string Args, string Body)>();

        //A blob with no recognizable block returns an empty list, and a match
        //timeout keeps what was parsed so far: both leave scopes unresolved,
        //never wrongly resolved.
        try
        {
            foreach (Match match in ProcedureBlockRegex.Matches(blob))
            {
                var name = NormalizeQualifiedName(match.Groups["name"].Value);

                if (name.Length == 0)
                    continue;

                blocks.Add((name, NormalizeArguments(match.Groups["args"].Value),
                    match.Groups["body"].Value.Replace("''", "'")));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return blocks;
        }

        return blocks;
    }

    //Splits a scope into its routine name (normalized) and argument list. A
    //scope without parentheses returns the name with an empty argument list.
    private static (string Name, string Args) SplitScope(string scope)
    {
        var open = IndexOutsideQuotes(scope, '(');

        if (open < 0)
            return (NormalizeQualifiedName(scope), string.Empty);

        var close = IndexOfBalancedClose(scope, open);
        // An unclosed signature takes the rest of the text as its argument list.
        var argText = close >= 0 ? scope[(open + 1)..close] : scope[(open + 1)..];

        return (NormalizeQualifiedName(scope[..open]), NormalizeArguments(argText));
    }

    //First index in text of target outside a quoted element (quotes
    //toggle; a doubled quote is an escaped quote and toggles twice)
    private static int IndexOutsideQuotes(string text, char target)
    {
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            // A doubled quote flips the state twice, leaving it unchanged.
            if (text[i] == '"')
                inQuotes = !inQuotes;
            else if (!inQuotes && text[i] == target)
                return i;
        }

        return -1;
    }

    //Index of the parenthesis closing the one at open - quote-aware and
    //nested-paren-aware - or -1 when the signature never closes
    private static int IndexOfBalancedClose(string text, int open)
    {
        var depth = 0;
        var inQuotes = false;

        for (var i = open; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '"':
                    inQuotes = !inQuotes;
                    break;
                case '(':
                    if (!inQuotes)
                        depth++;
                    break;
                case ')':
                    // Depth counts from the parenthesis at open, so nested argument parentheses
                    // (e.g. varchar(10)) are passed over.
                    if (!inQuotes && --depth == 0)
                        return i;
                    break;
            }
        }

        return -1;
    }

    //Trims the unquoted identifier elements of a (possibly schema-qualified)
    //name and keeps quoted ones verbatim (doubled quotes unescaped)
    private static string NormalizeQualifiedName(string raw)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var sawQuote = false;

        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];

            if (inQuotes)
            {
                if (c != '"')
                {
                    current.Append(c);

                    continue;
                }

                // A doubled quote inside a quoted element is one literal quote and does not end
                // the element.
                if (i + 1 < raw.Length && raw[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = false;
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inQuotes = true;
                    sawQuote = true;
                    break;
                case '.':
                    // A part holding any quoted element is kept untrimmed, so spaces inside quotes
                    // survive; e.g. "  a ". b gives "  a .b".
                    parts.Add(sawQuote ? current.ToString() : current.ToString().Trim());
                    current.Clear();
                    sawQuote = false;
                    break;
                default:
                    current.Append(c);
                    break;
            }
        }

        parts.Add(sawQuote ? current.ToString() : current.ToString().Trim());

        return string.Join('.', parts);
    }

    //Drops all whitespace and lower-cases the argument list
    private static string NormalizeArguments(string raw)
    {
        // e.g. "(X INT, y Varchar(10))" becomes "(xint,yvarchar(10))", so spacing and case in the
        // catalog and the export do not block a match.
        var sb = new StringBuilder(raw.Length);

        foreach (var c in raw)
            if (!char.IsWhiteSpace(c))
                sb.Append(char.ToLowerInvariant(c));

        return sb.ToString();
    }

    //One CREATE [OR REPLACE] PROCEDURE block of the export: the optionally
    //quoted, optionally schema-qualified name, the parenthesized argument
    //list and the single-quoted body after AS, up to the closing quote and ';'.
    private static readonly Regex ProcedureBlockRegex = Torlatro.Ingestion.Shared.Security.TenantPattern.Compile(
        @"CREATE\s+(?:OR\s+REPLACE\s+)?PROCEDURE\s+
(?<name>(?:""(?:[^""]|"""")*""|[\w$]+)(?:\s*\.\s*(?:""(?:[^""]|"""")*""|[\w$]+))*)
\s*\((?<args>(?:""(?:[^""]|"""")*""|[^()""]|\((?:""(?:[^""]|"""")*""|[^()""])*\))*)\)
(?:(?!\r?\nCREATE\s+(?:OR\s+REPLACE\s+)?PROCEDURE)[\s\S])*?
AS\s+'[\x20\t]*(?:\r?\n)?
(?<body>(?:[^']|'')*?)
(?:\r?\n)?[\x20\t]*'\s*;",
        RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

    //Exported bodies by name and argument list. The catalog scopes tell which
    //names are overloaded; those resolve only on an exact argument match.
    private sealed class ProcedureBodyIndex
    {
        private readonly Dictionary<string, List<(string Args, string Body)>> _byName;
        private readonly Dictionary<string, int> _catalogOverloads;

        public ProcedureBodyIndex(IEnumerable<string> catalogScopes)
        {
            // Names compare ignoring case both here and in the overload counts.
            _byName = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);
            _catalogOverloads = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var scope in catalogScopes)
            {
                var (name, _) = SplitScope(scope);

                if (name.Length > 0)
                    _catalogOverloads[name] = _catalogOverloads.GetValueOrDefault(name) + 1;
            }
        }

        public int BlockCount { get; private set; }

        public void AddAll(IEnumerable<(string Name, string Args, string Body)> blocks)
        {
            foreach (var (name, args, body) in blocks)
            {
                if (!_byName.TryGetValue(name, out var list))
                {
                    list = new List<(string, string)>();
                    _byName[name] = list;
                }

                var overload = list.FindIndex(x => string.Equals(x.Args, args, StringComparison.Ordinal));

                if (overload >= 0)
                {
                    // A duplicate replaces the body without raising BlockCount, so BlockCount
                    // counts distinct name and argument pairs.
                    list[overload] = (args, body);

                    continue;
                }

                list.Add((args, body));
                BlockCount++;
            }
        }

        //The body whose normalized arguments match exactly; a name with a
        //single exported block that is not overloaded in the catalog resolves
        //by name alone. Null otherwise.
        public string? Find(string name, string args)
        {
            if (!_byName.TryGetValue(name, out var list) || list.Count == 0)
                return null;

            foreach (var (blockArgs, body) in list)
                if (string.Equals(blockArgs, args, StringComparison.Ordinal))
                    return body;

            // Name-only fallback: a single block is trusted only when the catalog lists the name
            // once, so a sibling overload's body is never taken.
            if (list.Count == 1 && !IsOverloaded(name))
                return list[0].Body;

            return null;
        }

        //True when the name is overloaded in the catalog and the index holds
        //exported blocks for it that the scope did not match.
        public bool RefusedAsOverload(string name)
            => IsOverloaded(name) && _byName.TryGetValue(name, out var list) && list.Count > 0;

        private bool IsOverloaded(string name)
            => _catalogOverloads.GetValueOrDefault(name) > 1;
    }
}
