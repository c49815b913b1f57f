using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

// Shared REST/SQL plumbing: query execution, the async REST polling path, the 429/5xx retry
// and the SSRF-guarded fetch of external result links.
public sealed partial class DatabricksProcessor
{
    private async Task<(List<DatabricksDashboard> Dashboards, List<DatabricksDashboardDataset> Datasets)> ScanDashboards()
    {
        var dashboards = new List<DatabricksDashboard>();
        var datasets = new List<DatabricksDashboardDataset>();
        string? pageToken = null;
        do
        {
            var qp = new Dictionary<string, string> { ["page_size"] = "100" };
            // The first request sends no page_token, and later requests send the token from the
            // previous page.
            if (pageToken != null) qp["page_token"] = pageToken;
            var (dbStatus, body) = await RestGet("/api/2.0/lakeview/dashboards", qp);
            if (dbStatus == 403)
                throw new DatabricksAccessDeniedException("Listing dashboards returned 403 (access denied).");
            if (IsFeatureNotAvailable(dbStatus, body))
                throw new DatabricksFeatureNotAvailableException(
                    $"Listing dashboards returned {dbStatus} {body?["error_code"]}: not available in this workspace.");
            // A listing we cannot read is NOT an empty tenant. Treating a non-200 as zero
            // dashboards would make the entity-diff mark every stored dashboard as deleted,
            // and those tombstones would stick after the next successful run.
            if (dbStatus != 200)
                throw new HttpRequestException(
                    $"Listing dashboards returned {dbStatus}; failing the run instead of diffing dashboards " +
                    $"away as deletions.");
            var list = body?["dashboards"] as JArray ?? [];
            foreach (var d in list)
            {
                // A dashboard with no dashboard_id still gets a row, keyed with an empty id, for
                // example "dsh:<workspace>|#|".
                var dashboardId = d["dashboard_id"]?.ToString() ?? "";
                var dshKey = "dsh:" + _workspaceId + "|#|" + dashboardId;

                dashboards.Add(new DatabricksDashboard
                {
                    UniqueId = dshKey,
                    ParentKey = "mst:" + _metastoreId,
                    Name = TruncateName(d["display_name"]?.ToString(), dashboardId),
                    DashboardId = dashboardId,
                    WarehouseId = d["warehouse_id"]?.ToString(),
                    ParentPath = d["parent_path"]?.ToString(),
                    CreateTime = d["create_time"]?.ToString(),
                    UpdateTime = d["update_time"]?.ToString(),
                    LifecycleState = d["lifecycle_state"]?.ToString(),
                    Path = d["path"]?.ToString(),
                    WebUrl = UrlDashboard(dashboardId)
                });

                // Dataset internal names and dataset-table lineage both live only in the
                // dashboard's serialized_dashboard, so fetch the full definition per dashboard.
                var (dashStatus, dashboard) = await RestGet(
                    "/api/2.0/lakeview/dashboards/" + dashboardId);
                if (dashStatus == 403)
                {
                    _logger.LogWarning(
                        "Dashboard {DashboardId}: detail returned 403 -- the dashboard is scanned, " +
                        "its datasets are not. Give the scan principal Can view on it to include them.",
                        dashboardId);
                    // Skipping after a 403 keeps the dashboard row already added and leaves out
                    // only its datasets.
                    continue;
                }
                // Any other failure fails the whole run: treating it as "no datasets" would make
                // the entity-diff delete the dashboard's datasets and their lineage edges.
                if (dashStatus != 200)
                    throw new HttpRequestException(
                        $"Dashboard {dashboardId} detail returned {dashStatus}; failing the run.");
                var serialized = dashboard?["serialized_dashboard"]?.ToString();
                // A missing or unparseable serialized_dashboard is treated as "no datasets" for
                // that dashboard, unlike an HTTP failure, which fails the run.
                if (string.IsNullOrEmpty(serialized)) continue;
                JObject sd;
                try { sd = JsonConvert.DeserializeObject<JObject>(serialized, DateAsStringSettings)!; }
                catch { continue; }

                foreach (var ds in sd["datasets"] as JArray ?? [])
                {
                    var internalName = ds["name"]?.ToString();
                    // A dataset without an internal name cannot be keyed, so it is dropped.
                    if (string.IsNullOrEmpty(internalName)) continue;
                    var displayName = ds["displayName"]?.ToString() ?? internalName;
                    // Key the dataset on its internal name, not the display name, so the
                    // identity survives renames.
                    var dsKey = $"dds:{_workspaceId}|#|{dashboardId}|#|{internalName}";
                    // The query may be stored split into per-line slices in queryLines.
                    var queryText = ds["queryLines"] is JArray ql
                        ? string.Join("\n", ql.Select(x => x.ToString()))
                        : ds["query"]?.ToString() ?? "";

                    datasets.Add(new DatabricksDashboardDataset
                    {
                        UniqueId = dsKey,
                        ParentKey = dshKey,
                        Name = TruncateName(displayName, internalName),
                        InternalName = internalName,
                        QueryText = queryText.Length > 5000 ? queryText[..5000] : queryText
                    });

                    // dataset -> physical table
                    foreach (var dr in ParseTableRefs(queryText))
                    {
                        // This relies on ParseTableRefs returning three "|#|"-separated parts per
                        // reference, which are passed to ResolveTableKey in that order.
                        var parts = dr.Split("|#|");
                        AddDependency(ResolveTableKey(parts[0], parts[1], parts[2]), dsKey);
                    }
                }
            }
            // The next page token is read after every dashboard on this page has been processed.
            // An empty or missing token ends the loop.
            pageToken = body?["next_page_token"]?.ToString();
        } while (!string.IsNullOrEmpty(pageToken));

        return (dashboards, datasets);
    }

    // -------------------------------------------------------------------------
    // SQL execution
    // -------------------------------------------------------------------------
    //
    // Rows are always delivered over EXTERNAL_LINKS. The INLINE disposition carries a hard
    // 25 MiB response cap that is independent of the chunking API and that no parameter can
    // raise, so a single wide metadata row tipped a statement over it and the run failed with
    // INLINE_JSON_RESULT_LARGE / MAX_ARROW_CHUNK_BYTES_EXCEEDED.
    private async Task<List<Dictionary<string, object?>>> ExecuteSqlAsync(
        string sql, string? context = null, List<string>? columnsOut = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var data = await SubmitAndPollAsync(sql, "EXTERNAL_LINKS");
        // This only logs. A FAILED state still reaches the state check below and throws there.
        if (IsInlineSizeError(data))
            _logger.LogWarning(
                "A statement submitted as EXTERNAL_LINKS still reported the inline result-size cap" +
                "{Context}. That contradicts the disposition we now use -- lower ColumnChunkColumnBudget as an " +
                "immediate workaround and treat this as a vendor behaviour change worth checking.",
                context == null ? "" : $" [{context}]");

        var state = data.SelectToken("status.state")?.ToString();
        if (state == "FAILED")
        {
            var errMsg     = data.SelectToken("status.error.message")?.ToString();
            var errCode    = data.SelectToken("status.error.error_code")?.ToString();
            var contextTag = context == null ? "" : $" [{context}]";

            var friendly = $"SQL failed{contextTag}: {errMsg}";
            if (IsAccessDenied(errCode, errMsg))
                throw new DatabricksAccessDeniedException(friendly);
            if (IsSystemObjectMissing(errMsg))
                throw new DatabricksFeatureNotAvailableException(friendly);
            throw new Exception(friendly);
        }
        // Any state other than SUCCEEDED or FAILED is reported as a timeout. That covers PENDING
        // or RUNNING left at the poll deadline, which SubmitAndPollAsync has already tried to
        // cancel, as well as any other unexpected state.
        if (state != "SUCCEEDED")
            throw new TimeoutException(
                $"SQL did not complete{(context == null ? "" : $" [{context}]")} " +
                $"(state={state}) after {_settings.StatementTimeoutSeconds}s. " +
                $"Raise the SQL statement timeout, narrow the catalog / qualified-schema lists, " +
                $"or lower the lineage window if this is a lineage query.");

        var manifest = SafeJson.Obj(data["manifest"]);
        // Names and types are read from the same column array, so index i lines up in both lists.
        // A missing type defaults to STRING, which leaves the cell uncoerced.
        var cols = (manifest?.SelectToken("schema.columns") as JArray)?
            .Select(c => c["name"]?.ToString() ?? "").ToList() ?? [];
        var colTypes = (manifest?.SelectToken("schema.columns") as JArray)?
            .Select(c => c["type_name"]?.ToString() ?? "STRING").ToList() ?? [];
        columnsOut?.AddRange(cols);

        var rows = new List<Dictionary<string, object?>>();
        void AddFrom(JArray arr)
        {
            foreach (var rowArr in arr)
                rows.Add(BuildRow(rowArr, cols, colTypes));
        }

        // Inline rows: empty under EXTERNAL_LINKS.
        if (data.SelectToken("result.data_array") is JArray dataArr)
            AddFrom(dataArr);

        // EXTERNAL_LINKS -> one presigned Cloud Fetch URL per manifest chunk.
        if (data.SelectToken("result.external_links") is JArray inlineLinks && inlineLinks.Count > 0)
        {
            await ReadExternalLinksAsync(inlineLinks, rows, cols, colTypes);

            // Links already present in the immediate response are chunk 0; fetch the links
            // of the remaining chunks from the per-chunk result endpoint.
            var statementId = data["statement_id"]?.ToString();
            // A missing total_chunk_count is treated as a single chunk, meaning only the links
            // already in the response get read.
            var totalChunks = SafeJson.Val<int>(manifest?["total_chunk_count"]) ?? 1;
            // The loop starts at chunk 1 because chunk 0's links arrived with the statement
            // response and were read just above.
            for (var chunk = 1; chunk < totalChunks; chunk++)
            {
                var chunkUrl = $"{_hostname}/api/2.0/sql/statements/{statementId}/result/chunks/{chunk}";
                using var chunkResp = await SendWithRetryAsync(_client,
                    () => new HttpRequestMessage(HttpMethod.Get, chunkUrl),
                    "SQL result chunk");
                // A failed chunk fetch throws here rather than returning partial rows, so a
                // truncated result is never treated as complete.
                chunkResp.EnsureSuccessStatusCode();
                var chunkRaw = await chunkResp.Content.ReadAsStringAsync();
                var chunkData = JsonConvert.DeserializeObject<JObject>(chunkRaw, DateAsStringSettings)!;
                if (chunkData["external_links"] is JArray cLinks)
                    await ReadExternalLinksAsync(cLinks, rows, cols, colTypes);
            }
        }

        _logger.LogInformation("SQL [{Context}]: {Rows} row(s) in {ElapsedMs} ms.",
            context ?? "unnamed", rows.Count, sw.ElapsedMilliseconds);
        return rows;
    }

    // A stopped warehouse starts on its first statement: SELECT 1 waits for it up to WarehouseStartupTimeout,
    // so the scan's statements do not spend their own timeout on the start.
    private async Task WarmUpWarehouse()
    {
        var data = await SubmitAndPollAsync("SELECT 1", "EXTERNAL_LINKS", WarehouseStartupTimeout);
        var state = data.SelectToken("status.state")?.ToString();
        if (state != "SUCCEEDED")
            throw new InvalidOperationException(
                $"SQL warehouse {_opts.WarehouseId} did not run SELECT 1 (state={state}, start-up limit " +
                $"{WarehouseStartupTimeout.TotalMinutes:0} min): {data.SelectToken("status.error.message")}");
    }

    private async Task<JObject> SubmitAndPollAsync(string sql, string disposition, TimeSpan? timeout = null)
    {
        var submitBody = new JObject
        {
            ["warehouse_id"] = _opts.WarehouseId,
            ["statement"] = sql,
            ["wait_timeout"] = "30s",
            // EXTERNAL_LINKS, always. INLINE has a hard 25 MiB response cap that no parameter
            // can raise and that the chunking protocol cannot avoid, so it fails the statement
            // rather than truncating it. See ColumnChunkColumnBudget.
            ["disposition"] = disposition,
            ["format"] = "JSON_ARRAY",
        };

        var submitContent = submitBody.ToString(Formatting.None);
        using var submitResp = await SendWithRetryAsync(_client,
            () => new HttpRequestMessage(HttpMethod.Post, $"{_hostname}/api/2.0/sql/statements")
            {
                Content = new StringContent(submitContent, Encoding.UTF8, "application/json")
            }, "SQL submit");
        submitResp.EnsureSuccessStatusCode();
        var submitRaw = await submitResp.Content.ReadAsStringAsync();
        var data = JsonConvert.DeserializeObject<JObject>(submitRaw, DateAsStringSettings)!;
        string? statementId = data["statement_id"]?.ToString();
        string? state = data.SelectToken("status.state")?.ToString();

        var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(_settings.StatementTimeoutSeconds);
        var deadline = _timeService.GetOffsetNow() + effectiveTimeout;
        // The loop exits as soon as the state is terminal or the deadline passes. The deadline
        // comes from _timeService so tests can control the clock.
        while ((state == "PENDING" || state == "RUNNING") && _timeService.GetOffsetNow() < deadline)
        {
            // The delay comes before each poll because the submit call already waited up to 30
            // seconds server-side via wait_timeout.
            await Task.Delay(_settings.StatementPollIntervalMs);

            using var pollResp = await SendWithRetryAsync(_client,
                () => new HttpRequestMessage(HttpMethod.Get,
                    $"{_hostname}/api/2.0/sql/statements/{statementId}"), "SQL poll");
            pollResp.EnsureSuccessStatusCode();
            var pollRaw = await pollResp.Content.ReadAsStringAsync();
            data = JsonConvert.DeserializeObject<JObject>(pollRaw, DateAsStringSettings)!;
            state = data.SelectToken("status.state")?.ToString();
        }

        // A statement still PENDING/RUNNING at the deadline keeps executing -- and holding its
        // warehouse session -- after the caller has already thrown. Cancel it so a timeout
        // releases the warehouse instead of leaking a runaway query.
        if ((state == "PENDING" || state == "RUNNING") && !string.IsNullOrEmpty(statementId))
        {
            // Failing to cancel is only logged. The caller still gets the PENDING or RUNNING
            // payload and raises the timeout itself.
            try
            {
                using var cancelResp = await SendWithRetryAsync(_client,
                    () => new HttpRequestMessage(HttpMethod.Post,
                        $"{_hostname}/api/2.0/sql/statements/{statementId}/cancel"), "SQL cancel");
                _logger.LogWarning("Cancelled SQL statement {StatementId} after it exceeded its timeout ({Status}).",
                    statementId, (int)cancelResp.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning("Could not cancel timed-out SQL statement {StatementId}: {Msg}",
                    statementId, ex.Message);
            }
        }

        return data;
    }

    // Each link is one presigned Cloud Fetch object (the whole JSON_ARRAY chunk), fetched with
    // the bare client, so no Authorization header is sent. SsrfGuard rejects anything that is
    // not HTTPS or that resolves to an internal address, so a manipulated response cannot
    // steer this pod at the metadata service or a private range.
    private async Task ReadExternalLinksAsync(
        JArray links,
        List<Dictionary<string, object?>> rowsOut,
        IReadOnlyList<string> colNames,
        IReadOnlyList<string> colTypes)
    {
        foreach (var l in links)
        {
            var url = l["external_link"]?.ToString();
            if (string.IsNullOrEmpty(url)) continue;

            // Every link is validated before the request is sent, and a rejection throws and stops
            // the whole read.
            await SsrfGuard.ValidateAsync(url);
            using var linkResp = await SendWithRetryAsync(_bareClient,
                () => new HttpRequestMessage(HttpMethod.Get, url),
                "SQL result download");
            linkResp.EnsureSuccessStatusCode();
            var raw = await linkResp.Content.ReadAsStringAsync();
            var arr = JsonConvert.DeserializeObject<JArray>(raw, DateAsStringSettings);
            // A body that parses to null adds no rows instead of throwing.
            foreach (var rowArr in arr ?? [])
                rowsOut.Add(BuildRow(rowArr, colNames, colTypes));
        }
    }

    // INLINE_JSON_RESULT_LARGE / MAX_ARROW_CHUNK_BYTES_EXCEEDED. Neither is an error under
    // EXTERNAL_LINKS; seeing one means the disposition on the wire is not what this module
    // sends, and that is the bug to find, not a normal result to squelch.
    private static bool IsInlineSizeError(JObject statusPayload)
        => statusPayload.SelectToken("status.state")?.ToString() == "FAILED"
           && IsInlineSizeError(statusPayload.SelectToken("status.error.message")?.ToString());

    /// <summary>
    /// This is a loose text match. Any FAILED message containing "byte limit" or "EXTERNAL_LINKS"
    /// counts, regardless of the error code.
    /// </summary>
    internal static bool IsInlineSizeError(string? message)
        => !string.IsNullOrEmpty(message)
           && (message.Contains("byte limit", StringComparison.OrdinalIgnoreCase)
               || message.Contains("EXTERNAL_LINKS", StringComparison.OrdinalIgnoreCase));

    // Row cells round-trip as strings on both the inline result.data_array and the EXTERNAL_LINKS
    // object; coerce back to the column's native JSON type so downstream serializers emit numbers
    // instead of opaque stringified values.
    private static Dictionary<string, object?> BuildRow(
        JToken rowArr, IReadOnlyList<string> colNames, IReadOnlyList<string> colTypes)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        var arr = (JArray)rowArr;
        // Extra cells beyond the known columns are dropped, and missing trailing cells are simply
        // absent from the dictionary, not set to null.
        for (var i = 0; i < colNames.Count && i < arr.Count; i++)
            row[colNames[i]] = CoerceCell(arr[i], i < colTypes.Count ? colTypes[i] : "STRING");
        return row;
    }

    internal static object? CoerceCell(JToken? token, string typeName)
    {
        if (token == null || token.Type == JTokenType.Null) return null;
        var raw = token.ToString();
        // An empty string is returned as is, even for numeric columns, because it cannot be
        // parsed.
        if (string.IsNullOrEmpty(raw)) return raw;

        // Strip parameterisation: DECIMAL(38,0) -> DECIMAL.
        var t = typeName.ToUpperInvariant();
        var paren = t.IndexOf('(');
        // The check uses paren > 0, so a type string beginning with "(" is left unchanged and
        // falls through to the string case.
        if (paren > 0) t = t[..paren];

        return t switch
        {
            "BYTE" or "LONG" or "SHORT" or "INT" or "INTEGER" or "BIGINT"
                => long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : raw,
            "REAL" or "FLOAT" or "DOUBLE"
                => double.TryParse(raw, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : raw,
            "DECIMAL" or "NUMERIC"
                => decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                       System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : raw,
            // BOOLEAN, DATE/TIMESTAMP/STRING and anything unmapped stay as the Databricks-rendered
            // string: that is the value, and reformatting a timestamp risks lying about it.
            _ => raw,
        };
    }

    internal Func<bool, Task<string>>? AuthTokenProvider { get; set; }

    private async Task<HttpResponseMessage> SendWithRetryAsync(
        HttpClient client,
        Func<HttpRequestMessage> build,
        string what)
    {
        var refreshedAfter401 = false;
        // Attempts are capped at five. A 401 refresh decrements the counter, so the refreshed
        // request reuses the same attempt number and does not count toward the cap.
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage? resp = null;
            Exception? transportFailure = null;

            try
            {
                using var request = build();
                // Only the authenticated client gets a bearer header. The bare client downloads
                // presigned links, and those must go out with no Authorization header.
                if (ReferenceEquals(client, _client) && AuthTokenProvider is { } provider)
                    request.Headers.Authorization = new("Bearer", await provider(false));
                resp = await client.SendAsync(request);
            }
            // Timeouts and connection resets are transient by the same definition as a 429.
            // Letting one escape still aborts the whole module from the enclosing try blocks,
            // which is the inventory loss this helper exists to prevent.
            catch (HttpRequestException ex) { transportFailure = ex; }
            catch (TaskCanceledException ex) { transportFailure = ex; }

            // A 401 on a long sweep almost always means the bearer outlived its TTL mid-run,
            // not that the token is wrong. Refresh once and retry at the same attempt number.
            if (resp?.StatusCode == HttpStatusCode.Unauthorized
                && !refreshedAfter401
                && ReferenceEquals(client, _client)
                && AuthTokenProvider is { } tokenProvider)
            {
                refreshedAfter401 = true;
                _logger.LogWarning(
                    "Databricks {What}: HTTP 401, refreshing the access token and retrying.", what);
                resp.Dispose();
                await tokenProvider(true);
                // This happens at most once per call because refreshedAfter401 is never reset. A
                // second 401 falls through, and since 401 is handled here rather than retried, it
                // goes back to the caller.
                attempt--;
                continue;
            }

            // Any status outside RestRetryStatuses is returned unchanged, success or not. Callers
            // decide whether a 403 or 404 fails the run.
            if (resp != null && !RestRetryStatuses.Contains((int)resp.StatusCode))
                return resp;

            if (attempt >= RestMaxAttempts)
            {
                // Hand a non-transient answer to the caller: 403 -> AccessDenied,
                // 501 -> FeatureNotAvailable. Only raise when there was no answer at all.
                if (resp != null) return resp;
                // This is reached only when the fifth attempt got no response at all. Rethrowing
                // through ExceptionDispatchInfo keeps the original transport exception type and
                // stack trace.
                ExceptionDispatchInfo.Capture(transportFailure!).Throw();
            }

            var wait = RestRetryDelay(
                resp?.Headers.RetryAfter?.Delta,
                resp?.Headers.RetryAfter?.Date,
                _timeService.GetOffsetNow(),
                attempt);
            _logger.LogWarning(
                "Databricks {What}: {Problem} (attempt {Attempt}/{Max}); retrying in {Seconds:0.#}s.",
                what, resp != null ? $"HTTP {(int)resp.StatusCode}" : transportFailure!.GetType().Name + ": " + transportFailure.Message,
                attempt, 5, wait.TotalSeconds);
            resp?.Dispose();
            await DelayAsync(wait);
            // Both are reset so the next iteration starts clean. A stale response from a failed
            // attempt must not be disposed twice or returned later.
            resp = null;
            transportFailure = null;
        }
    }

    // Retry-After wins when the server sent one, whether it is delta-seconds or an HTTP date.
    // A Retry-After that is zero, negative or unparseable falls through to exponential
    // backoff rather than spinning in a hot loop.
    internal static TimeSpan RestRetryDelay(
        TimeSpan? retryAfterDelta,
        DateTimeOffset? retryAfterDate,
        DateTimeOffset now,
        int attempt)
    {
        // A delta takes precedence over a date. A date in the past gives a negative span, and the
        // check below rejects that.
        var fromHeader = retryAfterDelta ?? retryAfterDate - now;
        var wait = fromHeader is { } h && h > TimeSpan.Zero
            ? h
            : TimeSpan.FromSeconds(Math.Pow(2, attempt));
        // Every wait is capped at 60 seconds, so a Retry-After of 300 seconds still waits only 60.
        return wait > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : wait;
    }

    private async Task<(int Status, JObject? Body)> RestGet(
        string path, Dictionary<string, string>? queryParams = null, bool failOnError = true)
    {
        string url = _hostname + path;
        if (queryParams?.Count > 0)
            url += "?" + string.Join("&", queryParams.Select(
                kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        // Returning the status code and body together lets each caller tell "the remote
        // confirmed absence" apart from "the remote did not answer", and fail the run
        // rather than deleting rows it never looked at.
        using var resp = await SendWithRetryAsync(_client,
            () => new HttpRequestMessage(HttpMethod.Get, url), "REST " + path);
        // The body is read even on failure so the caller gets the error payload, for example an
        // error_code used by IsFeatureNotAvailable.
        var raw = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode && failOnError)
        {
            var detail = string.IsNullOrWhiteSpace(raw) ? "(empty body)"
                : raw.Length > 400 ? raw[..400] + "..." : raw;
            _logger.LogWarning("Databricks REST {Status} {Reason} for {Path}: {Detail}",
                (int)resp.StatusCode, resp.ReasonPhrase, path, detail);
        }
        try
        {
            var body = string.IsNullOrWhiteSpace(raw)
                ? null
                : JsonConvert.DeserializeObject<JObject>(raw, DateAsStringSettings);
            return ((int)resp.StatusCode, body);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("REST {Status} {Url}: response body parse failed: {Msg}",
                (int)resp.StatusCode, Shared.Logging.LogSafeUri.Describe(url), ex.Message);
            // A body that is not JSON still returns its real status, so a 200 with a bad body
            // reaches the caller as (200, null).
            return ((int)resp.StatusCode, null);
        }
    }

    private async Task<string?> ResolveMetastoreId()
    {
        // /api/2.1/unity-catalog/metastore_summary is the dedicated endpoint for this:
        // principal can read workspace metadata to access it. The system.information_schema
        // .metastores table only exposes metastore_name + metastore_type, not metastore_id.
        var (status, resp) = await RestGet("/api/2.1/unity-catalog/metastore_summary");
        if (status == 200 && resp != null)
        {
            _metastoreName = resp["name"]?.ToString();
            // Prefers metastore_id and falls back to id. The name is recorded even when neither id
            // field is present.
            return resp["metastore_id"]?.ToString() ?? resp["id"]?.ToString();
        }
        _logger.LogError(
            "Could not resolve metastore_id: /api/2.1/unity-catalog/metastore_summary returned {Status}. " +
            "403 means the principal lacks workspace access or the request came " +
            "from an IP outside the workspace access list; 200 with no metastore_id means the " +
            "workspace has no Unity Catalog metastore assigned.",
            status);
        // Null means the metastore could not be resolved, and that has already been logged as an
        // error here.
        return null;
    }
}
