/*
 * Collects metadata from a Fabric workspace over two paths: SQL catalog queries sent to a SQL
 * endpoint through QueryRowsAsync, and REST calls made with HttpClient. The REST calls share one
 * retry loop, SendRequestAsync, driven by a MicrosoftFabricRetryPolicy. FetchArrayAsync builds on
 * that loop to follow continuation tokens, while FetchSkipPagedAsync and FollowContinuationAsync
 * run page fetchers supplied by the caller. Each pager asks a PaginationGuard for a verdict after
 * every page and hands any non-Continue verdict to the ingestion log before it stops. Long-running
 * operations are polled to a result, and the returned JSON can be post-processed in two steps:
 * inline base64 payloads are decoded first, then strings that look like JSON are parsed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public static class MicrosoftFabricApiHelper {
    private const string IgnoredSystemSchemas =
        "'guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter'";

    /// <summary>
    /// Lists user schemas with the current database name attached. The NOT IN list excludes
    /// built-in schemas and fixed database roles, and every catalog query below repeats the same
    /// literal list.
    /// </summary>
    public const string SqlSchemasQuery = """

            SELECT
                [schema_id],
                DB_NAME() AS [db_name],
                [name]
            FROM [sys].[schemas]
            WHERE [name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Returns one row per user table, with the schema name joined in through schema_id. The create
    /// and modify dates arrive as DateTime, and QueryRowsAsync turns them into round-trip strings.
    /// </summary>
    public const string SqlTablesQuery = """

            SELECT
                [t].[object_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [t].[name],
                [t].[create_date],
                [t].[modify_date]
            FROM [sys].[tables] [t]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [t].[schema_id]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Returns one row per column of each user table. Joining sys.types on both system_type_id and
    /// user_type_id yields exactly one type name per column, alias types included. The OUTER APPLY
    /// gives 1 when the column is part of the table's primary-key index and NULL otherwise, so
    /// is_primary_key arrives as 1 or null and never as 0. TOP(1) keeps the row count at one per
    /// column.
    /// </summary>
    public const string SqlTableColumnsQuery = """

            SELECT
                [t].[object_id],
                [c].[column_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [t].[name] AS [table_name],
                [c].[name],
                [tp].[name] AS [data_type],
                [c].[max_length],
                [c].[precision],
                [c].[scale],
                [c].[collation_name],
                [c].[is_nullable],
                [c].[is_identity],
                [c].[is_computed],
                [pk].[is_primary_key]
            FROM [sys].[tables] [t]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [t].[schema_id]
            INNER JOIN [sys].[columns] [c]
                ON [c].[object_id] = [t].[object_id]
            INNER JOIN [sys].[types] [tp]
                ON [tp].[system_type_id] = [c].[system_type_id]
                AND [tp].[user_type_id] = [c].[user_type_id]
            OUTER APPLY (
                SELECT TOP(1) 1 AS [is_primary_key]
                FROM [sys].[indexes] [ix]
                INNER JOIN [sys].[index_columns] [ic]
                    ON [ic].[object_id] = [ix].[object_id]
                    AND [ic].[index_id] = [ix].[index_id]
                WHERE [t].[object_id] = [ix].[object_id]
                    AND [ix].[is_primary_key] = 1
                    AND [ic].[object_id] = [c].[object_id]
                    AND [ic].[column_id] = [c].[column_id]
            ) [pk]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Returns views with their SQL text. The LEFT JOIN on sql_modules keeps a view that has no
    /// module row and leaves its definition null.
    /// </summary>
    public const string SqlViewsQuery = """

            SELECT
                [t].[object_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [t].[name],
                [t].[create_date],
                [t].[modify_date],
                [m].[definition]
            FROM [sys].[views] [t]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [t].[schema_id]
            LEFT JOIN [sys].[sql_modules] [m]
                ON [m].[object_id] = [t].[object_id]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Has the same row shape as the table column query, minus the identity, computed and
    /// primary-key fields. The owning object's name comes back as view_name.
    /// </summary>
    public const string SqlViewColumnsQuery = """

            SELECT
                [t].[object_id],
                [c].[column_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [t].[name] AS [view_name],
                [c].[name],
                [tp].[name] AS [data_type],
                [c].[max_length],
                [c].[precision],
                [c].[scale],
                [c].[collation_name],
                [c].[is_nullable]
            FROM [sys].[views] [t]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [t].[schema_id]
            INNER JOIN [sys].[columns] [c]
                ON [c].[object_id] = [t].[object_id]
            INNER JOIN [sys].[types] [tp]
                ON [tp].[system_type_id] = [c].[system_type_id]
                AND [tp].[user_type_id] = [c].[user_type_id]
            OUTER APPLY (
                SELECT TOP(1) 1 AS [is_primary_key]
                FROM [sys].[indexes] [ix]
                INNER JOIN [sys].[index_columns] [ic]
                    ON [ic].[object_id] = [ix].[object_id]
                    AND [ic].[index_id] = [ix].[index_id]
                WHERE [t].[object_id] = [ix].[object_id]
                    AND [ix].[is_primary_key] = 1
                    AND [ic].[object_id] = [c].[object_id]
                    AND [ic].[column_id] = [c].[column_id]
            ) [pk]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Limits sys.objects to the three SQL function kinds: scalar, multi-statement table-valued and
    /// inline table-valued. type_desc is returned in each row so the three kinds can be told apart.
    /// </summary>
    public const string SqlFunctionsQuery = """

            SELECT
                [o].[object_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [o].[name],
                [o].[create_date],
                [o].[modify_date],
                [o].[type_desc],
                [m].[definition]
            FROM [sys].[objects] [o]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [o].[schema_id]
            LEFT JOIN [sys].[sql_modules] [m]
                ON [m].[object_id] = [o].[object_id]
            WHERE [o].[type_desc] IN ('SQL_SCALAR_FUNCTION', 'SQL_TABLE_VALUED_FUNCTION', 'SQL_INLINE_TABLE_VALUED_FUNCTION')
              AND [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// Returns stored procedures with their definitions, in the same column layout as the view
    /// query.
    /// </summary>
    public const string SqlProceduresQuery = """

            SELECT
                [o].[object_id],
                DB_NAME() AS [db_name],
                [s].[name] AS [schema_name],
                [o].[name],
                [o].[create_date],
                [o].[modify_date],
                [m].[definition]
            FROM [sys].[procedures] [o]
            INNER JOIN [sys].[schemas] [s]
                ON [s].[schema_id] = [o].[schema_id]
            LEFT JOIN [sys].[sql_modules] [m]
                ON [m].[object_id] = [o].[object_id]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
    """;

    /// <summary>
    /// The NOT IN filter on the referencing schema drops a row whose referencing side resolves to
    /// NULL schema, because NOT IN against NULL is never true. A referenced side with NULL schema,
    /// such as an object outside the database, is kept with a null to_object.
    /// </summary>
    public const string SqlDependenciesQuery = """

            SELECT
                QUOTENAME(DB_NAME()) + '.' + QUOTENAME([s].[name]) + '.' + QUOTENAME([o].[name]) AS [from_object],
                QUOTENAME(DB_NAME()) + '.' + QUOTENAME([rs].[name]) + '.' + QUOTENAME([ro].[name]) AS [to_object],
                [d].[referencing_id],
                [d].[referencing_minor_id],
                [d].[referencing_class],
                [d].[referencing_class_desc],
                [d].[is_schema_bound_reference],
                [d].[referenced_class],
                [d].[referenced_class_desc],
                [d].[referenced_server_name],
                [d].[referenced_database_name],
                [d].[referenced_schema_name],
                [d].[referenced_entity_name],
                [d].[referenced_id],
                [d].[referenced_minor_id],
                [d].[is_caller_dependent],
                [d].[is_ambiguous]
            FROM sys.[sql_expression_dependencies] [d]
            LEFT JOIN sys.objects [o]
                ON [o].[object_id] = [d].[referencing_id]
            LEFT JOIN sys.schemas [s]
                ON [s].[schema_id] = [o].[schema_id]
            LEFT JOIN sys.objects [ro]
                ON [ro].[object_id] = [d].[referenced_id]
            LEFT JOIN sys.schemas [rs]
                ON [rs].[schema_id] = [ro].[schema_id]
            WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
              AND ([rs].[name] IS NULL OR [rs].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter'))
    """;

    /// <summary>
    /// Runs one SQL text and returns every row as a positional JArray in the reader's column order,
    /// without column names. Consumers must therefore match positions to the SELECT list. An empty
    /// result gives an empty outer array. The connection, command and reader are disposed
    /// asynchronously when the method returns.
    /// </summary>
    public static async Task<JArray> QueryRowsAsync(string connectionString, string sql) {
        var rows = new JArray();

        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        await using var cmd = new SqlCommand(sql, conn);
        // This is 120 seconds, up from the SqlClient default of 30, which leaves room for slow
        // catalog joins.
        cmd.CommandTimeout = 120;

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync()) {
            var row = new JArray();

            for (var i = 0; i < reader.FieldCount; i++) {
                // A database NULL becomes a JSON null instead of being skipped, so the column
                // positions in the row stay aligned.
                if (await reader.IsDBNullAsync(i)) {
                    row.Add(JValue.CreateNull());
                } else {
                    var value = reader.GetValue(i);

                    switch (value) {
                        case DateTime dt:
                            // The round-trip "o" format keeps the fractional seconds and the Kind
                            // or offset information.
                            row.Add(dt.ToString("o"));
                            break;
                        case DateTimeOffset dto:
                            row.Add(dto.ToString("o"));
                            break;
                        // A uniqueidentifier becomes its string form, because JSON has no native
                        // GUID type.
                        case Guid g:
                            row.Add(g.ToString());
                            break;
                        default:
                            // Any other value goes through JToken.FromObject. For example, a bit
                            // column becomes a JSON boolean and an int column becomes a JSON
                            // number.
                            row.Add(JToken.FromObject(value));
                            break;
                    }
                }
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// GETs baseUrl, then keeps following continuation tokens until the guard returns a
    /// non-Continue verdict. Items are taken either from a top-level JSON array or from the first
    /// arrayKeys entry that holds an array. All items are appended into one JArray. A body that is
    /// not valid JSON makes JToken.Parse throw.
    /// </summary>
    public static async Task<JArray> FetchArrayAsync(
        HttpClient client, string baseUrl, string[] arrayKeys, ILogger logger, ProviderIngestionLog ingestionLog) {
        var all = new JArray();
        string? continuation = null;
        var page = 0;
        // The guard is seeded with the endpoint name (the last path segment) and with baseUrl
        // itself.
        var guard = new PaginationGuard(EndpointName(baseUrl), baseUrl, new Uri(baseUrl), emptyPageEnds: false);

        logger.LogInformation("Fetching paginated data from Fabric API: {BaseUrl}", baseUrl);

        while (true) {
            // With no token, baseUrl is used. A token starting with "http" is used as the full
            // next URL. Any other token is escaped and appended as a continuationToken query
            // parameter, joined with ? or & depending on whether baseUrl already has a query. For
            // example, base ".../items?type=Report" with token "a b" gives
            // ".../items?type=Report&continuationToken=a%20b".
            var url = !string.IsNullOrEmpty(continuation)
                ? !continuation.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? $"{baseUrl}{(baseUrl.Contains('?') ? '&' : '?')}continuationToken={Uri.EscapeDataString(continuation)}"
                    : continuation
                : baseUrl;

            // page is incremented before the request, so the first request is logged as page 1 and
            // SendPageRequestAsync receives 1 for it. The URL passes through LogSafeUri.Describe
            // before it reaches the log.
            logger.LogDebug("Fetching page {Page} from Fabric API: {Url}", ++page, LogSafeUri.Describe(url));

            using var response = await SendPageRequestAsync(client, url, page);
            var text = await response.Content.ReadAsStringAsync();
            var root = JToken.Parse(text);

            JArray? items = null;

            if (root.Type == JTokenType.Array)
                items = (JArray)root;
            else if (root.Type == JTokenType.Object) {
                // Keys are tried in arrayKeys order, and the first one whose value is a JArray
                // wins. A key whose value is not an array is skipped.
                foreach (var key in arrayKeys) {
                    if (root[key] is not JArray a) continue;
                    items = a;
                    break;
                }
            }

            // itemCount covers this page only. An object root with no matching key counts as 0
            // items but is still checked for a continuation token.
            var itemCount = 0;
            if (items != null) {
                foreach (var item in items) {
                    all.Add(item);
                    itemCount++;
                }
            }

            // The token is looked up in this order: body continuationUri, body continuationToken,
            // header x-ms-continuation, header continuationToken, then the token embedded in
            // @odata.nextLink. An empty string counts as absent at each step.
            continuation = root["continuationUri"]?.Value<string>() ??
                           root["continuationToken"]?.Value<string>();

            if (string.IsNullOrEmpty(continuation)) {
                if (response.Headers.TryGetValues("x-ms-continuation", out var values0))
                    continuation = values0.FirstOrDefault();
                else if (response.Headers.TryGetValues("continuationToken", out var values))
                    continuation = values.FirstOrDefault();
            }

            if (string.IsNullOrEmpty(continuation)) {
                var nextLink = root["@odata.nextLink"]?.Value<string>();

                if (!string.IsNullOrEmpty(nextLink)) {
                    // The token is the text after "continuationToken=" up to the next & or the end
                    // of the link, unescaped. For example, "...?continuationToken=ab%3D&top=10"
                    // yields "ab=". Only the token is kept, so the next URL is rebuilt from
                    // baseUrl and not taken from nextLink.
                    var tokenIndex = nextLink.IndexOf("continuationToken=", StringComparison.OrdinalIgnoreCase);
                    if (tokenIndex >= 0) {
                        var idx = tokenIndex + "continuationToken=".Length;
                        var endIdx = nextLink.IndexOf('&', idx);
                        var tokenStr = endIdx >= 0 ? nextLink.Substring(idx, endIdx - idx) : nextLink.Substring(idx);
                        if (!string.IsNullOrEmpty(tokenStr))
                            continuation = Uri.UnescapeDataString(tokenStr);
                    }
                }
            }

            // The loop has no other exit. Stopping when the token is missing therefore depends on
            // the guard returning a non-Continue verdict for a null continuation. On any such
            // verdict the guard and verdict go to ThrowIfStopped, and if that returns, the loop
            // ends.
            var verdict = guard.Next(itemCount, continuation);
            if (verdict != PageVerdict.Continue) {
                await ingestionLog.ThrowIfStopped(guard, verdict);
                break;
            }
        }

        logger.LogInformation("Fetched {Count} items in {Pages} pages from Fabric API: {BaseUrl}", all.Count, page,
            baseUrl);
        return all;
    }

    /// <summary>
    /// Pages by offset, calling fetchPage with skip values of 0, pageSize, 2*pageSize and so on. It
    /// stops on a null or empty batch, on a batch shorter than pageSize, or on a guard verdict.
    /// With pageSize 100 and batches of 100, 100 and 37, skip runs 0, 100, 200 and 237 items are
    /// returned.
    /// </summary>
    public static async Task<List<T>> FetchSkipPagedAsync<T>(
        string endpoint, int pageSize, Func<int, Task<IReadOnlyList<T>>> fetchPage, ProviderIngestionLog ingestionLog) {
        var all = new List<T>();
        PaginationGuard? guard = null;
        var skip = 0;

        while (true) {
            var batch = await fetchPage(skip);
            if (batch == null || batch.Count == 0) break;

            var fingerprint = PageFingerprint(batch);
            // The first batch only creates the guard, seeded with that batch's fingerprint; it is
            // never checked itself. Each later batch's first-and-last-item fingerprint is then
            // compared through guard.Next.
            if (guard == null)
                guard = new PaginationGuard(endpoint, fingerprint, null, emptyPageEnds: true);
            else {
                var verdict = guard.Next(batch.Count, fingerprint);
                // A batch that stops the guard is not added, so the returned list holds only the
                // pages accepted before it.
                if (verdict != PageVerdict.Continue) {
                    await ingestionLog.ThrowIfStopped(guard, verdict);
                    break;
                }
            }

            all.AddRange(batch);

            // A short batch is treated as the last one, which saves a call. When the final page
            // holds exactly pageSize items, one more call is needed and it must return empty.
            if (batch.Count < pageSize) break;
            skip += pageSize;
        }

        return all;
    }

    /// <summary>
    /// Drives a fetcher that consumes its own items and reports only a count and the next token.
    /// Nothing is accumulated here. A null result from fetchPage ends the loop immediately, without
    /// consulting the guard.
    /// </summary>
    public static async Task FollowContinuationAsync(
        string endpoint, Func<string?, Task<(int Count, string? ContinuationToken)?>> fetchPage,
        ProviderIngestionLog ingestionLog) {
        var guard = new PaginationGuard(endpoint, string.Empty, null, emptyPageEnds: false);
        string? continuation = null;

        while (true) {
            var page = await fetchPage(continuation);
            if (page == null) break;

            // An empty token is normalised to null, so the guard sees a single form of "no more
            // pages".
            var next = string.IsNullOrEmpty(page.Value.ContinuationToken) ? null : page.Value.ContinuationToken;
            var verdict = guard.Next(page.Value.Count, next);
            if (verdict != PageVerdict.Continue) {
                await ingestionLog.ThrowIfStopped(guard, verdict);
                break;
            }

            // The token is stored only after a Continue verdict, so the next call always receives
            // a token the guard accepted.
            continuation = next;
        }
    }

    /// <summary>
    /// Reads page[0] and page[^1], so it needs a non-empty page. FetchSkipPagedAsync calls it only
    /// after its empty check. Two pages with the same first and last items produce the same
    /// fingerprint.
    /// </summary>
    private static string PageFingerprint<T>(IReadOnlyList<T> page)
        => JsonConvert.SerializeObject(page[0]) + "\n" + JsonConvert.SerializeObject(page[^1]);

    /// <summary>
    /// Creates a new MicrosoftFabricRetryPolicy for every page. A factory is passed because an
    /// HttpRequestMessage cannot be sent twice. An HttpRequestException on page 2 or later is
    /// wrapped in FabricContinuationRequestException, while failures on page 1 propagate unchanged.
    /// </summary>
    private static async Task<HttpResponseMessage> SendPageRequestAsync(HttpClient client, string url, int page) {
        try {
            return await SendRequestAsync(client,
                () => new HttpRequestMessage(HttpMethod.Get, url),
                new MicrosoftFabricRetryPolicy());
        }
        catch (HttpRequestException ex) when (page > 1)
        {
            throw new FabricContinuationRequestException(ex);
        }
    }

    /// <summary>
    /// Uri.Segments excludes the query string. For a path "/v1/workspaces/abc/items?x=1" the
    /// segments end with "items", and that name is returned with any trailing slash trimmed.
    /// </summary>
    private static string EndpointName(string baseUrl)
    {
        var segments = new Uri(baseUrl).Segments;
        return segments[^1].Trim('/');
    }

    /// <summary>
    /// Retries on 429 and on any 5xx status, waiting through the policy, which receives the attempt
    /// index and the response. Any other status is returned or thrown at once. With MaxRetries 3
    /// there are at most four sends, with waits after attempts 0, 1 and 2. The caller owns and must
    /// dispose the returned response.
    /// </summary>
    public static async Task<HttpResponseMessage> SendRequestAsync(HttpClient http,
        Func<HttpRequestMessage> makeRequest, MicrosoftFabricRetryPolicy retryPolicy,
        bool throwOnNonSuccess = true) {
        var attempt = 0;
        while (attempt <= retryPolicy.MaxRetries) {
            // makeRequest is called on every attempt because a sent request cannot be reused. Each
            // request is disposed when its iteration ends.
            using var req = makeRequest();
            var resp = await http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500) {
                if (attempt < retryPolicy.MaxRetries) {
                    await retryPolicy.WaitAsync(attempt, resp);
                    attempt++;
                    continue;
                }
            }

            // With throwOnNonSuccess false, the caller receives any status as is, including a 429
            // or 5xx left after the last retry.
            if (throwOnNonSuccess)
                resp.EnsureSuccessStatusCode();
            return resp;
        }

        // This line is reached only when MaxRetries is negative, because the final attempt never
        // loops back.
        throw new HttpRequestException($"Request failed after {retryPolicy.MaxRetries + 1} attempts.");
    }

    /// <summary>
    /// Returns the first value or null. Only response headers are searched, so a content header
    /// such as Content-Type returns null here.
    /// </summary>
    public static string? GetFirstHeader(HttpResponseMessage resp, string name) {
        if (resp.Headers.TryGetValues(name, out var vals)) return vals.FirstOrDefault();
        return null;
    }

    /// <summary>
    /// Any parse failure becomes {"raw": text} instead of an exception, so callers always get a
    /// token back.
    /// </summary>
    public static JToken ParseJsonLenient(string text) {
        try {
            return JToken.Parse(text);
        }
        catch {
            return new JObject { ["raw"] = text };
        }
    }

    /// <summary>
    /// The "definition" lookup is case-sensitive. A non-object token, or an object without that
    /// property, is returned unchanged.
    /// </summary>
    public static JToken UnwrapDefinition(JToken token) {
        if (token is not JObject obj || !obj.TryGetValue("definition", out var inner)) return token;
        return inner;
    }

    /// <summary>
    /// Uses the MSAL client-credentials flow against the public cloud authority for the given
    /// tenant, with authority validation on. A new application is built on every call, so MSAL's
    /// in-memory token cache is not shared between calls.
    /// </summary>
    public static async Task<string> AcquireTokenForScopeAsync(string clientId, string clientSecret, string tenantId,
        string scope) {
        var cca = ConfidentialClientApplicationBuilder
            .Create(clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, tenantId, true)
            .WithClientSecret(clientSecret)
            .Build();

        var result = await cca.AcquireTokenForClient([scope]).ExecuteAsync();
        return result.AccessToken;
    }

    /// <summary>
    /// Polls opUrl until it reaches a terminal state. On Succeeded it fetches or extracts the
    /// result. On Failed or Canceled it returns an error object. A 200 object without a status is
    /// taken as the result itself. After MaxRetries+1 polls it returns a timeout error object. HTTP
    /// failures are reported as JObjects carrying "error", not thrown.
    /// </summary>
    public static async Task<JToken?> PollOperationForResultAsync(HttpClient http, string opUrl,
        MicrosoftFabricRetryPolicy retryPolicy) {
        var attempt = 0;
        while (attempt <= retryPolicy.MaxRetries) {
            using var opResp = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, opUrl));
            var text = await opResp.Content.ReadAsStringAsync();

            if (opResp.StatusCode == HttpStatusCode.OK) {
                var parsed = ParseJsonLenient(text);
                if (parsed is JObject obj) {
                    var status = obj["status"]?.Value<string>();

                    if (!string.IsNullOrWhiteSpace(status)) {
                        if (status.Equals("Succeeded", StringComparison.OrdinalIgnoreCase)) {
                            // resourceLocation is preferred over resultLocation. Either one is
                            // fetched with a plain GET that has no retry.
                            var resourceLoc = obj["resourceLocation"]?.Value<string>() ??
                                              obj["resultLocation"]?.Value<string>();
                            if (!string.IsNullOrWhiteSpace(resourceLoc)) {
                                using var resResp = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, resourceLoc));
                                var resText = await resResp.Content.ReadAsStringAsync();
                                // On failure, the parsed body goes under "error" together with the
                                // numeric statusCode.
                                return resResp.IsSuccessStatusCode ? ParseJsonLenient(resText) : new JObject { ["error"] = ParseJsonLenient(resText), ["statusCode"] = (int)resResp.StatusCode };
                            }

                            // With no location given, an inline result is looked for next, first
                            // "result" and then "value".
                            if (obj.TryGetValue("result", out var resultToken)) return resultToken;
                            if (obj.TryGetValue("value", out var valueToken)) return valueToken;

                            // Falls back to a /result sub-path without doubling the slash. Both
                            // ".../operations/42" and ".../operations/42/" become
                            // ".../operations/42/result".
                            var resultUrl = opUrl.EndsWith("/", StringComparison.OrdinalIgnoreCase)
                                ? opUrl + "result"
                                : opUrl + "/result";

                            using var finalResp =
                                await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, resultUrl));
                            var finalText = await finalResp.Content.ReadAsStringAsync();
                            // Unlike the location branch above, here "error" holds the raw body
                            // text, not parsed JSON.
                            return finalResp.IsSuccessStatusCode ? ParseJsonLenient(finalText) : new JObject { ["error"] = finalText, ["statusCode"] = (int)finalResp.StatusCode };
                        }

                        if (status.Equals("Failed", StringComparison.OrdinalIgnoreCase) ||
                            status.Equals("Canceled", StringComparison.OrdinalIgnoreCase)) {
                            return new JObject { ["error"] = "Operation " + status, ["operation"] = parsed };
                        }
                    } else {
                        if (obj.TryGetValue("result", out var directResult)) return directResult;
                        if (obj.TryGetValue("value", out var directValue)) return directValue;
                        return parsed;
                    }
                }
            }

            // Any other status value (such as a running state), any non-200 response and any
            // non-object body all fall through to here. They wait with the current attempt number
            // and then poll again.
            await retryPolicy.WaitAsync(attempt, opResp);
            attempt++;
        }

        return new JObject { ["error"] = "Operation polling timed out" };
    }

    /// <summary>
    /// Case-insensitive substring test for "unauthor", so "Unauthorized" and "UnauthorizedAccess"
    /// both match. It checks a string token itself, or an object's errorCode and message, then
    /// recurses into its "error" property. {"error":{"errorCode":"Unauthorized"}} returns true
    /// through that recursion.
    /// </summary>
    public static bool IsUnauthorizedError(JToken? token) {
        if (token == null) return false;

        if (token.Type == JTokenType.String) {
            var s = token.Value<string>();
            return !string.IsNullOrEmpty(s) && s.IndexOf("unauthor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        if (token is JObject obj) {
            if (obj.TryGetValue("errorCode", out var ec) && ec.Type == JTokenType.String &&
                ec.Value<string>()!.IndexOf("unauthor", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (obj.TryGetValue("message", out var msg) && msg.Type == JTokenType.String &&
                msg.Value<string>()!.IndexOf("unauthor", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (obj.TryGetValue("error", out var err) && IsUnauthorizedError(err))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Mutates the tree in place. In any object whose payloadType equals InlineBase64 (ignoring
    /// case) and whose payload is a string, the payload is replaced by its UTF-8 decoded text.
    /// Objects without that pair are left unchanged, and the walk continues into every property and
    /// array element at any depth.
    /// </summary>
    public static void DecodeInlineBase64Payloads(JToken token) {
        if (token is JObject obj) {
            if (obj.TryGetValue("payloadType", out var ptTok) && ptTok.Type == JTokenType.String &&
                string.Equals(ptTok.Value<string>(), "InlineBase64", StringComparison.OrdinalIgnoreCase) &&
                obj.TryGetValue("payload", out var payloadTok) && payloadTok.Type == JTokenType.String) {
                var b64 = payloadTok.Value<string>();
                if (!string.IsNullOrEmpty(b64)) {
                    try {
                        var bytes = Convert.FromBase64String(b64);
                        // Encoding.UTF8 substitutes replacement characters for invalid byte
                        // sequences instead of throwing, so only malformed base64 reaches the
                        // catch.
                        var decoded = Encoding.UTF8.GetString(bytes);
                        obj["payload"] = decoded;
                    }
                    catch {
                        /* leave as-is on decode error */
                    }
                }
            }

            foreach (var prop in obj.Properties())
                DecodeInlineBase64Payloads(prop.Value);
        } else if (token is JArray arr) {
            foreach (var item in arr)
                DecodeInlineBase64Payloads(item);
        }
    }

    /// <summary>
    /// Replaces, in place, every string that after trimming starts and ends with matching braces or
    /// brackets with its parsed JSON. When run after DecodeInlineBase64Payloads, decoded payload
    /// text becomes structured tokens. A token produced here is not walked again, so JSON-looking
    /// strings inside it stay strings.
    /// </summary>
    public static void NormalizeDecodedPayloads(JToken token) {
        if (token is JObject obj) {
            // The property list is snapshotted so that replacing values inside the loop does not
            // disturb the enumeration.
            var props = obj.Properties().ToList();
            foreach (var p in props) {
                var v = p.Value;
                if (v.Type == JTokenType.String) {
                    var s = v.Value<string>();
                    if (!string.IsNullOrEmpty(s)) {
                        var trimmed = s.Trim();
                        // For example, "  [1,2] " becomes an array, "42" stays a string because it
                        // has no brackets, and "{oops}" stays a string because parsing fails.
                        if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) ||
                            (trimmed.StartsWith("[") && trimmed.EndsWith("]"))) {
                            try {
                                obj[p.Name] = JToken.Parse(trimmed);
                            }
                            catch {
                                /* leave as string on parse error */
                            }
                        }
                    }
                } else {
                    NormalizeDecodedPayloads(v);
                }
            }
        } else if (token is JArray arr) {
            // An index loop is used because arr[i] is reassigned, which a foreach over the array
            // would not allow.
            for (var i = 0; i < arr.Count; i++) {
                var item = arr[i];
                if (item.Type == JTokenType.String) {
                    var s = item.Value<string>();
                    if (!string.IsNullOrEmpty(s)) {
                        var trimmed = s.Trim();
                        if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) ||
                            (trimmed.StartsWith("[") && trimmed.EndsWith("]"))) {
                            try {
                                arr[i] = JToken.Parse(trimmed);
                            }
                            catch {
                                /* leave as string */
                            }
                        }
                    }
                } else {
                    NormalizeDecodedPayloads(item);
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when errorCode equals OperationNotSupportedForItem, ignoring case. A
    /// missing errorCode gives false.
    /// </summary>
    public static bool IsDefinitionNotSupported(JObject error) {
        var ec = error["errorCode"]?.Value<string>();
        return string.Equals(ec, "OperationNotSupportedForItem", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These are the type names whose endpoint segment does not follow the default rule; keys match
    /// case-insensitively. Without the map, "SQLDatabase" would become "sQLDatabases" instead of
    /// "sqlDatabases". "OperationsAgent" keeps its capital letter.
    /// </summary>
    private static readonly Dictionary<string, string> SpecialEndpointMappings =
        new(StringComparer.OrdinalIgnoreCase) {
            ["CosmosDBNoSQLDatabase"] = "cosmosDbDatabases",
            ["Reflex"] = "reflexes",
            ["OrgApp"] = "orgapps",
            ["OperationsAgent"] = "OperationsAgents",
            ["GraphQLApi"] = "graphQLApis",
            ["SQLDatabase"] = "sqlDatabases",
            ["SQLEndpoint"] = "sqlEndpoints",
            ["MLExperiment"] = "mlExperiments",
            ["MLModel"] = "mlModels",
            ["KQLQueryset"] = "kqlQuerysets",
            ["VariableLibrary"] = "variableLibraries",
            ["UserDataFunction"] = "userDataFunctions"
        };

    /// <summary>
    /// Unmapped names get their first letter lowercased and an "s" appended, so "Notebook" becomes
    /// "notebooks". An empty name throws when typeName[0] is read.
    /// </summary>
    public static string ResolveWorkspaceEndpoint(string typeName)
    {
        if (SpecialEndpointMappings.TryGetValue(typeName, out var mapped))
            return mapped;

        // Default: camelCase first letter + "s"
        return char.ToLowerInvariant(typeName[0]) + typeName[1..] + "s";
    }
}
