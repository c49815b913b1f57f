/*
 * Resolves notebook names through the Jobs and Workspace REST APIs and through query history, and
 * limits job, pipeline and warehouse messages to the objects that lineage ties to the selected
 * catalogs. NamesFromJobs gathers candidate notebook paths, confirms each with get-status, and
 * writes path, language and deleted state into the objects returned by the info callback.
 * NamesFromQueryHistory picks one job per notebook to build a task label. WorkspaceScopeFor builds
 * a set of entity keys per kind and caches it in fields that ResetWorkspaceScope clears.
 * ApplyWorkspaceScope then filters rows against that set.
 */
using System.Runtime.CompilerServices;
using Torlatro.Ingestion.Core;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// Works only on ids that have an entry in found. Paths are queued first from entries that have
    /// a path and are not deleted. Then come paths from jobs that lineage shows running the other
    /// notebooks. Failed REST calls are counted by reason and logged once at the end, so an
    /// unanswered call does not stop the run.
    /// </summary>
    private async Task NamesFromJobs(
        IReadOnlyCollection<(string WorkspaceId, string NotebookId)> ids,
        IReadOnlyDictionary<(string WorkspaceId, string NotebookId), NotebookNameInfo> found,
        Func<(string WorkspaceId, string NotebookId), NotebookNameInfo> info)
    {
        // With no ids present in found, the method returns before running any SQL or REST call.
        var own = ids.Where(found.ContainsKey).ToList();
        if (own.Count == 0) return;
        // Sorted ordinally, so the final miss summary lists its reasons in a stable order.
        var misses = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var paths = new List<string>();
        // The queued set drops duplicate paths. The paths list keeps insertion order, so the cap
        // at MaxNotebookPathLookups keeps paths already known from found ahead of those read from
        // jobs.
        var queued = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in own)
        {
            if (found.TryGetValue(k, out var i) && i.Path != null && i.Deleted != true) Queue(i.Path);
        }

        // Notebooks without a usable path are looked up through the jobs that ran them.
        var unnamed = own.Where(k => found[k].Path == null || found[k].Deleted == true).Select(k => k.NotebookId).ToHashSet(StringComparer.Ordinal);
        // Ids enter unnamed when their entry has no path or is marked deleted.
        if (unnamed.Count > 0)
        {
            // Sorted ordinally so that, when capped at MaxNotebookJobLookups, the same jobs are
            // read on every run.
            var jobIds = new SortedSet<string>(StringComparer.Ordinal);
            // Notebook ids go to SQL in chunks of NotebookIdsPerStatement, which bounds the size
            // of each statement.
            foreach (var chunk in unnamed.Chunk(NotebookIdsPerStatement))
                foreach (var r in await ExecuteSqlAsync(
                    NotebookJobsSql(_tableLineageSource.SqlOrThrow(), _workspaceId!, _settings.LineageDays, chunk),
                    "notebook names: jobs of notebooks"))
                {
                    var jid = Cell(r, "job_id");
                    if (!string.IsNullOrEmpty(jid)) jobIds.Add(jid);
                }
            if (jobIds.Count > MaxNotebookJobLookups) _logger.LogInformation("Notebook names: {Count} jobs ran unnamed notebooks; reading the first {Max}.", jobIds.Count, MaxNotebookJobLookups);
            foreach (var jobId in jobIds.Take(MaxNotebookJobLookups))
            {
                string? pageToken = null;
                // Follows next_page_token for at most MaxJobTaskPages pages per job. Paging stops
                // on a missing or empty token or on a non-200 status.
                for (var page = 0; page < MaxJobTaskPages; page++)
                {
                    var query = new Dictionary<string, string> { ["job_id"] = jobId };
                    if (pageToken != null) query["page_token"] = pageToken;
                    var (s, body) = await RestGet("/api/2.2/jobs/get", query, failOnError: false);
                    // A failure is recorded as a reason such as "jobs/get 403". The break ends
                    // paging for this job only, and the remaining jobs are still read.
                    if (s != 200) { Miss($"jobs/get {s}"); break; }
                    foreach (var jp in WorkspaceNotebookPaths(body)) Queue(jp);
                    pageToken = body?["next_page_token"]?.ToString();
                    if (string.IsNullOrEmpty(pageToken)) break;
                }
            }
        }

        // Best effort: a lineage row carries the notebook id but not its path.
        if (paths.Count > MaxNotebookPathLookups)
            _logger.LogInformation("Notebook names: {Count} notebook paths to look up; reading the first {Max}.", paths.Count, MaxNotebookPathLookups);
        // A job's tasks can point at notebooks outside this call's ids, and results for those are
        // dropped below.
        var ownIds = own.Select(k => k.NotebookId).ToHashSet(StringComparer.Ordinal);
        foreach (var jobPath in paths.Take(MaxNotebookPathLookups))
        {
            // Uses the wrapper that retries a 404 without the /Workspace prefix.
            var (s, body) = await GetWorkspaceStatus(jobPath);
            if (s != 200) { Miss($"get-status {s}"); continue; }
            var objectId = body?["object_id"]?.ToString();
            if (!string.Equals(body?["object_type"]?.ToString(), "NOTEBOOK", StringComparison.Ordinal) || objectId == null || !ownIds.Contains(objectId)) continue;
            // A path already set is kept. PathSource becomes "jobs" only when this lookup supplies
            // the path.
            var id = info((WorkspaceId: _workspaceId!, NotebookId: objectId));
            // get-status returns the current path even when the job's task still points at an
            // older one.
            if (id.Path == null)
            {
                id.Path = NormalizeWorkspacePath(body!["path"]?.ToString() ?? jobPath);
                id.PathSource = "jobs";
            }
            // Language is filled only when still unset and the response carries a non-empty value.
            id.Language ??= body!["language"]?.ToString() is { Length: > 0 } lang ? lang : null;
            // A 200 answer for a notebook with this id shows it still exists, so an earlier
            // deleted mark is cleared.
            id.Deleted = false;
        }
        if (misses.Count > 0)
            _logger.LogInformation("Notebook names: Jobs / Workspace API lookups not answered: {Misses}. A 403 needs CAN VIEW on the job or CAN READ on the notebook's folder for the scan principal; those notebooks keep the next available name.",
                String.Join(", ", misses.Select(m => $"{m.Key} x{m.Value}")));

        void Queue(string path)
        {
            // Adds the path only on first sight, so each path costs at most one get-status call.
            if (queued.Add(path)) paths.Add(path);
        }

        void Miss(string reason)
        {
            // A missing key leaves count at 0, so the first "get-status 404" stores 1. A second
            // stores 2 and is logged as "get-status 404 x2".
            misses.TryGetValue(reason, out var count);
            misses[reason] = count + 1;
        }
    }

    /// <summary>
    /// Calls get-status once. Only on a 404 for a path under "/Workspace/" does it retry with that
    /// prefix removed, for example "/Workspace/Shared/nb" becomes "/Shared/nb". The retry's status
    /// and body are returned whatever they are, and other failures are returned unchanged.
    /// </summary>
    private async Task<(int Status, JObject? Body)> GetWorkspaceStatus(string path)
    {
        var (s, body) = await RestGet("/api/2.0/workspace/get-status", new Dictionary<string, string> { ["path"] = path }, failOnError: false);
        // Jobs API can return the /Workspace-prefixed path while get-status may want the
        // bare one.
        if (s == 404 && path.StartsWith("/Workspace/", StringComparison.Ordinal))
            (s, body) = await RestGet("/api/2.0/workspace/get-status", new Dictionary<string, string> { ["path"] = path["/Workspace".Length..] }, failOnError: false);
        return (s, body);
    }

    // Labels each notebook with the job and task that ran it, read from query history.
    private async Task NamesFromQueryHistory(
        IReadOnlyCollection<(string WorkspaceId, string NotebookId)> ids,
        Func<(string WorkspaceId, string NotebookId), NotebookNameInfo> info)
    {
        // The SQL filters by notebook id only, so rows whose workspace and notebook pair was not
        // asked for are skipped here.
        var wanted = ids.ToHashSet();
        var byNotebook = new Dictionary<(string WorkspaceId, string NotebookId), SortedDictionary<string, (string? JobName, HashSet<string> Tasks)>>();
        foreach (var chunk in ids.Select(k => k.NotebookId).Distinct().Chunk(NotebookIdsPerStatement))
            foreach (var r in await ExecuteSqlAsync(NotebookTaskSql(_settings.LineageDays, chunk), "notebook names: system.query.history"))
            {
                // A missing workspace or notebook id becomes an empty string before the membership
                // test.
                var key = (WorkspaceId: Cell(r, "workspace_id") ?? "", NotebookId: Cell(r, "notebook_id") ?? "");
                var jobId = Cell(r, "job_id");
                var taskKey = Cell(r, "task_key");
                if (!wanted.Contains(key) || string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(taskKey)) continue;
                // For each notebook, maps job id to the job name from the first row seen plus the
                // distinct task keys seen for that job.
                if (!byNotebook.TryGetValue(key, out var jobs))
                    byNotebook[key] = jobs = new SortedDictionary<string, (string?, HashSet<string>)>(StringComparer.Ordinal);
                if (!jobs.TryGetValue(jobId, out var names)) jobs[jobId] = names = (Cell(r, "job_name"), new HashSet<string>(StringComparer.Ordinal));
                names.Tasks.Add(taskKey);
            }
        // Example: job "7" with tasks {a, b} beats job "3" with {c}. In a tie on task count, "12"
        // comes before "3" because the order is ordinal. The label is set only when JobTaskLabel
        // returns non-null.
        foreach (var (key, jobs) in byNotebook)
        {
            // The job with the most tasks wins, ties go by job id; a job without a name is
            // labelled by its id.
            var (questionId, (jobName, tasks)) = jobs.OrderByDescending(j => j.Value.Tasks.Count).ThenBy(j => j.Key, StringComparer.Ordinal).First();
            if (JobTaskLabel(string.IsNullOrWhiteSpace(jobName) ? questionId : jobName!, tasks) is { } label) info(key).TaskLabel = label;
        }
    }

    // Null when the row lacks the column or its value is null or empty.
    private static string? Cell(IReadOnlyDictionary<string, object?> row, string column) =>
        row.TryGetValue(column, out var v) && v != null && v.ToString() is { Length: > 0 } s ? s : null;

    // The scopes are built once per run, so a re-run starts from empty.
    private void ResetWorkspaceScope()
    {
        // The done flags, not the scope fields, mark a computed scope, because a cached null is a
        // valid result meaning keep everything.
        _producerScopeDone = false;
        _producerScope = null;
        _warehouseScopeDone = false;
        _warehouseScope = null;
    }

    // Message types whose ids carry the workspace id.
    internal static bool IsWorkspaceScoped(string messageType) =>
        string.Equals(messageType, DatabricksEntityKey.Job.Name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(messageType, DatabricksEntityKey.Pipeline.Name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(messageType, DatabricksEntityKey.Warehouse.Name, StringComparison.OrdinalIgnoreCase);

    // Only honoured when there is something for it to honour.
    private bool LimitsWorkspaceObjects => _settings.LimitWorkspaceObjectsToCatalogs && _settings.CatalogsIncludeList.Count > 0;

    // Either side may be the writer, so either side may name the catalog; volume paths
    // are '/Volumes/{catalog}/{schema}/...'.
    private static string ScopedLineageWhere(string workspaceId, int lineageDays, IEnumerable<string> catalogs)
    {
        // With no catalogs the quoted list would be empty and "IN ()" would be invalid, so this
        // throws instead.
        var csv = QuotedCsv(catalogs);
        if (csv.Length == 0) throw new ArgumentException("The workspace scope needs at least one catalog.", nameof(catalogs));
        // Spark's split keeps the leading empty string and indexes from zero, so
        // '/Volumes/main/raw/f.csv' gives ["", "Volumes", "main", ...] and [2] is the catalog
        // "main".
        return $"""
            tl.event_date >= current_date() - INTERVAL {lineageDays} DAYS
              AND tl.workspace_id = '{EscapeSqlLiteral(workspaceId)}'
              AND (tl.source_table_catalog IN ({csv}) OR tl.target_table_catalog IN ({csv})
                   OR (tl.source_path LIKE '/Volumes/%' AND split(tl.source_path, '/')[2] IN ({csv}))
                   OR (tl.target_path LIKE '/Volumes/%' AND split(tl.target_path, '/')[2] IN ({csv})))
            """;
    }

    // Jobs and pipelines of this workspace that read or wrote the selected catalogs.
    internal static string WorkspaceProducersSql(string tableLineageSource, string workspaceId, int lineageDays, IEnumerable<string> catalogs) =>
        $"""

        SELECT DISTINCT tl.entity_type AS entity_type, CAST(tl.entity_id AS STRING) AS entity_id
        FROM {tableLineageSource} tl
        WHERE {ScopedLineageWhere(workspaceId, lineageDays, catalogs)}
          AND tl.entity_type IN ('JOB', 'PIPELINE')
          AND tl.entity_id IS NOT NULL
        """;

    // Query history has no column naming the catalog(s) a query touched, so the join runs
    // through lineage by statement id.
    internal static string WorkspaceWarehousesSql(string tableLineageSource, string workspaceId, int lineageDays, IEnumerable<string> catalogs) =>
        $"""

        SELECT DISTINCT CAST(q.compute.warehouse_id AS STRING) AS warehouse_id
        FROM system.query.history q
        JOIN (SELECT DISTINCT tl.statement_id
              FROM {tableLineageSource} tl
              WHERE {ScopedLineageWhere(workspaceId, lineageDays, catalogs)}
                AND tl.statement_id IS NOT NULL) l
          ON l.statement_id = q.statement_id
        WHERE q.workspace_id = '{EscapeSqlLiteral(workspaceId)}'
          AND q.start_time >= current_date() - INTERVAL {lineageDays} DAYS
          AND q.compute.warehouse_id IS NOT NULL
        """;

    /// <summary>
    /// Returns null, meaning keep all objects, in several cases. These are when the limit setting
    /// is off or the include list is empty, and when the type is not a job, pipeline or warehouse.
    /// Null is also returned when no catalogs resolved, when the lineage source reports an error,
    /// or when the source query is unavailable. Otherwise it returns keys of the form
    /// "{ShortName}:{workspaceId}|#|{id}". Jobs and pipelines share one cached set and warehouses
    /// use another.
    /// </summary>
    private async Task<IReadOnlySet<string>?> WorkspaceScopeFor(string messageType)
    {
        if (!LimitsWorkspaceObjects || !IsWorkspaceScoped(messageType)) return null;
        var isWarehouse = string.Equals(messageType, DatabricksEntityKey.Warehouse.Name, StringComparison.OrdinalIgnoreCase);
        // Once a kind is computed, later calls return the cached result, null included, until
        // ResetWorkspaceScope runs.
        if (isWarehouse ? _warehouseScopeDone : _producerScopeDone) return isWarehouse ? _warehouseScope : _producerScope;

        HashSet<string>? scope = null;
        if (_resolvedCatalogs.Count == 0)
        {
            _logger.LogWarning("{MessageType}: not limited to the selected catalogs, because none of them resolved to a catalog the scan can see. All objects of this type are kept.", messageType);
        }
        else if (_tableLineageSource.Error is { } missingLineage)
        {
            _logger.LogWarning("{MessageType}: not limited to the selected catalogs, because {Error} All objects of this type are kept.", messageType, missingLineage);
        }
        else
        {
            var source = _tableLineageSource.SqlOrThrow();
            try
            {
                scope = new HashSet<string>(StringComparer.Ordinal);
                if (isWarehouse)
                {
                    foreach (var row in await ExecuteSqlAsync(WorkspaceWarehousesSql(source, _workspaceId!, _settings.LineageDays, _resolvedCatalogs), "workspace scope: SQL warehouses"))
                        if (Cell(row, "warehouse_id") is { Length: > 0 } wh) scope.Add($"{DatabricksEntityKey.Warehouse.ShortName}:{_workspaceId}|#|{wh}");
                }
                else
                {
                    foreach (var row in await ExecuteSqlAsync(WorkspaceProducersSql(source, _workspaceId!, _settings.LineageDays, _resolvedCatalogs), "workspace scope: jobs and pipelines"))
                    {
                        // Entity types other than JOB and PIPELINE are skipped.
                        var type = Cell(row, "entity_type") switch { "JOB" => DatabricksEntityKey.Job.ShortName, "PIPELINE" => DatabricksEntityKey.Pipeline.ShortName, _ => null };
                        if (type is null) continue;
                        if (Cell(row, "entity_id") is { Length: > 0 } id) scope.Add($"{type}:{_workspaceId}|#|{id}");
                    }
                }
            }
            catch (DatabricksSourceUnavailableException ex)
            {
                // No scope keeps every object of this type.
                scope = null;
                _logger.LogWarning("{MessageType}: not limited to the selected catalogs, because the scan cannot read {Needs} ({Reason}). All objects of this type are kept. Grant SELECT on it, or untick '{Setting}' to make this explicit.",
                    messageType, isWarehouse ? $"{source} or system.query.history" : source, ex.Message, "Limit workspace objects to selected catalogs");
            }
        }
        // Null results are cached too, so each warning appears once per kind per run rather than
        // once per call.
        if (isWarehouse) { _warehouseScopeDone = true; _warehouseScope = scope; }
        else { _producerScopeDone = true; _producerScope = scope; }
        return scope;
    }

    /// <summary>
    /// A row is kept only when its first value, as a string, is exactly a key in scope. A null
    /// first value drops the row, and an empty scope drops every row. The log reports kept and
    /// dropped counts against the lineage window.
    /// </summary>
    private List<Dictionary<string, object?>> ApplyWorkspaceScope(string messageType, List<Dictionary<string, object?>> rows, IReadOnlySet<string> scope)
    {
        // The first column of every row is the message type's id.
        var kept = rows.Where(r => r.Values.FirstOrDefault()?.ToString() is { } id && scope.Contains(id)).ToList();
        _logger.LogInformation("{MessageType}: {Kept} of {Total} kept, limited to the {Catalogs} selected catalog(s); {Dropped} touched none of them in the last {Days} days of lineage.",
            messageType, kept.Count, rows.Count, _resolvedCatalogs.Count, rows.Count - kept.Count, _settings.LineageDays);
        return kept;
    }
}
