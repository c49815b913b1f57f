using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    (string, string) SaveEntityRaw(List<object[]> rows, string messageType)
    {
        var file = Path.ChangeExtension(Path.Combine(_outPath, messageType), "json");
        // CreateText replaces any file already written under this message type.
        using var streamWriter = File.CreateText(file);
        using JsonWriter writer = new JsonTextWriter(streamWriter)
        {
            Formatting = Formatting.Indented
        };

        var serializer = new JsonSerializer();
        serializer.Serialize(writer, rows);
        return new(messageType, file);
    }

    // Resolves a lineage-source setting to the SQL fragment that replaces the default.
    // Unset means the default, a valid [catalog.][schema.]table name is taken as given,
    // anything else is rejected with an error that names the setting.
    //
    // The returned Sql is a BARE NAME ON PURPOSE: the call site appends "WHERE ...", and
    // a parenthesised source would need the clause inside the parens. The name is
    // validated against a strict identifier pattern.
    internal static LineageSource ResolveLineageSource(string? configured, string defaultSource, string setting)
    {
        // A value of only whitespace counts as unset, not as an invalid name.
        if (string.IsNullOrWhiteSpace(configured))
            return new(setting, null, defaultSource, null);

        var name = configured.Trim();
        if (LineageSourceRe.IsMatch(name))
            return new(setting, name, name, null);

        return new(setting, name, null,
            $"Data source setting '{setting}' is not a valid table or view name: '{name}'. " +
            "Expected [catalog.][schema.]table -- letters, digits and underscores, or a `backtick-quoted` " +
            "part -- with no spaces, quotes, semicolons, comments or parentheses. The lineage queries " +
            "that read it are not run against system.access instead; fix or clear the setting.");
    }

    internal LineageSource TableLineageSourceForTests => _tableLineageSource;
    internal LineageSource ColumnLineageSourceForTests => _columnLineageSource;

    // Re-points the references to the lineage system tables at the configured
    // replacements. Tokens inside single-quoted string literals are handed through
    // unchanged. Leaving both settings at their defaults touches no SQL at all.
    internal string RewriteLineageSources(string sql) =>
        RewriteLineageSources(sql, _tableLineageSource, _columnLineageSource);

    internal static string RewriteLineageSources(string sql, LineageSource table, LineageSource column)
    {
        // With both settings at their defaults, the input string is returned unchanged and the
        // regex never runs.
        if (table.IsDefault && column.IsDefault)
            return sql;

        return LineageSourceTokenRe.Replace(sql, m =>
        {
            if (m.Groups["keep"].Success)
                return m.Value;

            // Any token other than table_lineage is taken as the column lineage reference.
            var which = string.Equals(m.Groups["table"].Value, "table_lineage", StringComparison.OrdinalIgnoreCase)
                ? table : column;

            // A reference whose setting was left unset keeps its original text. Otherwise the
            // resolved source supplies the replacement, and an invalid setting surfaces here
            // through SqlOrThrow.
            return which.IsDefault ? m.Value : which.SqlOrThrow();
        });
    }

    void ResolveLineageSources()
    {
        _tableLineageSource = ResolveLineageSource(_settings.TableLineageSource, DefaultTableLineageSource, TableLineageSourceSetting);
        _columnLineageSource = ResolveLineageSource(_settings.ColumnLineageSource, DefaultColumnLineageSource, ColumnLineageSourceSetting);

        foreach (var source in new[] { _tableLineageSource, _columnLineageSource })
        {
            var error = source.Error;
            if (error is not null)
                _logger.LogError("{Error} Every query that reads it will fail the run.", error);
            else if (!source.IsDefault)
            {
                // The setting name decides which system table this source stands in for, so the
                // log can say whether the configured name is that same table.
                var systemTable = source.Setting == TableLineageSourceSetting
                    ? DefaultTableLineageSource : DefaultColumnLineageSource;

                if (source.IsSystemTable(systemTable))
                    _logger.LogInformation("Lineage source: '{Setting}' = {Source} (set explicitly; this is the system table).", source.Setting, source.Sql);
                else
                    _logger.LogInformation("Lineage source: '{Setting}' = {Source} (instead of {SystemTable}).", source.Setting, source.Sql, systemTable);
            }
        }
    }

    // Whether a message type is the notebook -> job link file; compared case-insensitively.
    internal static bool IsJobNotebook(string messageType) =>
        string.Equals(messageType, DatabricksEntityKey.JobNotebook.Name, StringComparison.OrdinalIgnoreCase);

    // Drops the links whose endpoints are not both among the scanned results, so the file
    // names no object the merger cannot resolve.
    (string, string) SaveJobNotebookLinks(string messageType, List<object[]> rows)
    {
        // Keys are matched against the scanned set exactly as reported, with no case folding.
        var links = FilterLinks(rows, _scannedKeys, out var dropped);
        if (dropped > 0)
            _logger.LogInformation("{MessageType}: {Dropped} link(s) dropped because the notebook or the job is not in this scan.", messageType, dropped);

        _logger.LogInformation("Emitted {Count} notebook -> job link(s)", links.Count);
        return SaveEntityRaw(links, messageType);
    }

    // Keeps a link only when both ends are set, differ and were scanned in this run, and
    // keeps one link per ordered pair. Keys are compared exactly as they were reported.
    internal static List<object[]> FilterLinks(IEnumerable<object[]> rows, IReadOnlySet<string> scanned, out int dropped)
    {
        var kept = new List<object[]>();
        // The pair is ordered, so (a, b) and (b, a) are both kept.
        var seen = new HashSet<(string From, string To)>();
        dropped = 0;

        foreach (var row in rows)
        {
            var fromKey = row.Length > 0 ? row[0]?.ToString() : null;
            var toKey = row.Length > 1 ? row[1]?.ToString() : null;

            // Invalid links are counted in dropped. Repeats of an already kept ordered pair are
            // skipped without being counted, so dropped plus kept can be less than the number of
            // rows.
            if (string.IsNullOrEmpty(fromKey) || string.IsNullOrEmpty(toKey) || fromKey == toKey
                || !scanned.Contains(fromKey) || !scanned.Contains(toKey))
                dropped++;
            else if (seen.Add((fromKey, toKey)))
                kept.Add(row);
        }

        return kept;
    }

    // With notebooks not scanned, a notebook endpoint is drawn on the job given as its
    // fallback; any other key, or a notebook without a fallback, stays as it is.
    internal static string? EndpointWhenNotebooksOff(string? key, string? fallback)
    {
        // Only an ordinal "nb:" prefix marks a notebook. A null or empty fallback keeps the
        // notebook key.
        if (key is null || !key.StartsWith("nb:", StringComparison.Ordinal) || string.IsNullOrEmpty(fallback))
            return key;

        return fallback;
    }

    // Reads the fallback for a notebook endpoint from the row's column and counts what
    // happened, so the run can summarise it once. A row without the column comes from a
    // package that offers no fallback.
    string? NotebookEndpointFallback(string? key, IReadOnlyDictionary<string, object?> row, string column)
    {
        if (key is null || !key.StartsWith("nb:", StringComparison.Ordinal))
            return key;

        // This is counted once per endpoint, not per row or notebook, and the total feeds the
        // warning in LogNotebookFallbackSummary.
        if (!row.ContainsKey(column))
        {
            _notebookEndpointsWithoutFallback++;
            return key;
        }

        var endpoint = EndpointWhenNotebooksOff(key, row[column]?.ToString());
        // EndpointWhenNotebooksOff hands back the same key instance when it keeps the endpoint, so
        // a reference check tells whether a remap happened without comparing strings.
        if (!ReferenceEquals(endpoint, key))
            _notebookEndpointsRemapped++;

        return endpoint;
    }

    // The notebook key a job endpoint carries in the given column, or null when the
    // endpoint is not a job or the column names no notebook.
    internal static string? NotebookKeyOfJobEndpoint(string? key, IReadOnlyDictionary<string, object?> row, string column)
    {
        // Returns the key only when a job endpoint's column holds a value that is itself a
        // notebook key; anything else in the column gives null.
        if (key is not null && key.StartsWith("jb:", StringComparison.Ordinal)
            && row.TryGetValue(column, out var value)
            && value?.ToString() is { } notebookKey
            && notebookKey.StartsWith("nb:", StringComparison.Ordinal))
            return notebookKey;

        return null;
    }

    // Edges that carry no notebook key pass through untouched; for the others each
    // endpoint is decided on its own, between the notebook and the job.
    IEnumerable<DatabricksDependency> UpgradeNotebookEndpoints(IEnumerable<DatabricksDependency> edges)
    {
        foreach (var edge in edges)
        {
            // Edges without notebook keys are passed on as the same instance. The others are
            // rebuilt from the two upgraded endpoints.
            if (edge.FromNotebookKey is null && edge.ToNotebookKey is null)
                yield return edge;
            else
                yield return new DatabricksDependency
                {
                    FromObjectKey = EndpointOf(edge.FromObjectKey, edge.FromNotebookKey),
                    ToObjectKey = EndpointOf(edge.ToObjectKey, edge.ToNotebookKey)
                };
        }
    }

    void LogNotebookUpgradeSummary()
    {
        // Nothing is logged when no endpoint was upgraded or kept on its job.
        if (_notebookEndpointsUpgraded > 0 || _notebookEndpointsKeptOnJob > 0)
            _logger.LogInformation("Notebook tasks: {Upgraded} lineage endpoint(s) drawn on their notebook; {Kept} kept on their job because the notebook is not among the scanned objects.",
                _notebookEndpointsUpgraded, _notebookEndpointsKeptOnJob);
    }

    void LogNotebookFallbackSummary()
    {
        if (_notebookEndpointsRemapped > 0)
            _logger.LogInformation("Scan Notebooks is off: {Count} lineage endpoint(s) of notebook tasks were drawn on their job instead.", _notebookEndpointsRemapped);

        if (_notebookEndpointsWithoutFallback > 0)
            _logger.LogWarning("Scan Notebooks is off, but the installed core_databricks_v2 package gives no job fallback for notebook tasks: {Count} lineage endpoint(s) point at notebooks that are not scanned and will not resolve. Update the package, or turn Scan Notebooks on.",
                _notebookEndpointsWithoutFallback);
    }

    // Splits a notebook key (nb:{workspace}|#|{notebook id}) into its two parts; null for any
    // other key or when either part is empty.
    internal static (string Workspace, string NotebookId)? ParseNotebookKey(string? key)
    {
        if (key is null || !key.StartsWith("nb:", StringComparison.Ordinal))
            return null;

        // Example: "nb:123|#|456" gives ("123", "456"). A key with a second separator splits into
        // three parts and is rejected.
        var parts = key[3..].Split("|#|");
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return null;

        return (parts[0], parts[1]);
    }

    // Drops a leading /Workspace and trailing slashes so paths from different sources
    // compare alike; null when there is nothing left to match on.
    internal static string? NormalizeWorkspacePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var normalized = path.Trim();
        if (normalized.StartsWith("/Workspace/", StringComparison.Ordinal))
            normalized = normalized["/Workspace".Length..];

        // A bare "/" or a single character leaves nothing to match on. Example:
        // "/Workspace/Users/x/nb/" gives "/Users/x/nb".
        return normalized.Length <= 1 ? null : normalized.TrimEnd('/');
    }

    internal static string? BaseName(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // With no slash, LastIndexOf gives -1 and the whole string is the name. A path that ends
        // in "/" yields an empty name and so null.
        var name = path[(path.LastIndexOf('/') + 1)..];
        return name.Length > 0 ? name : null;
    }

    // "JobName / TaskKey" — first task in ordinal order, with the number of the others when a
    // job has several.
    internal static string? JobTaskLabel(string? job, IReadOnlyCollection<string> taskKeys)
    {
        if (string.IsNullOrWhiteSpace(job) || taskKeys.Count == 0)
            return null;

        // Ordinal order makes the chosen task stable across runs. Example: keys {"b","a","c"}
        // under job J give "J / a (+2)".
        var task = taskKeys.OrderBy(t => t, StringComparer.Ordinal).First();
        return taskKeys.Count == 1 ? $"{job} / {task}" : $"{job} / {task} (+{taskKeys.Count - 1})";
    }

    // Every create/rename/delete of a notebook names the notebook BY ITS ID
    // (request_params['notebookId']) and carries the path or the new name in request_params,
    // so the newest event per id that does carry one is the notebook's current address.
    internal static string NotebookAuditSql(IEnumerable<string> notebookIds) => $@"
SELECT workspace_id, notebook_id,
       max_by(path, event_time) FILTER (WHERE path IS NOT NULL) AS path,
       max_by(action_name, event_time) AS last_action
FROM (
  SELECT CAST(workspace_id AS STRING) AS workspace_id,
         request_params['notebookId'] AS notebook_id,
         event_time,
         action_name,
         COALESCE(request_params['path'], request_params['newPath'], request_params['notebookFullPath'],
                  CASE WHEN action_name = 'renameNotebook'
                       THEN concat(request_params['parentPath'], '/', request_params['newName']) END) AS path
  FROM system.access.audit
  WHERE event_date >= current_date() - INTERVAL {AuditRetentionDays} DAYS
    AND service_name IN ('notebook', 'workspace')
    AND request_params['notebookId'] IN ({QuotedCsv(notebookIds)})
) ev
GROUP BY workspace_id, notebook_id";

    // The jobs that ran each notebook in one workspace, read from the table lineage over the
    // lineage window.
    internal static string NotebookJobsSql(string tableLineageSource, string workspaceId, int lineageDays, IEnumerable<string> notebookIds) => $@"
SELECT DISTINCT entity_metadata.notebook_id AS notebook_id, CAST(entity_id AS STRING) AS job_id
FROM {tableLineageSource}
WHERE event_date >= current_date() - INTERVAL {lineageDays} DAYS
  AND entity_type = 'JOB'
  AND entity_id IS NOT NULL
  AND workspace_id = '{EscapeSqlLiteral(workspaceId)}'
  AND entity_metadata.notebook_id IN ({QuotedCsv(notebookIds)})";

    // Query history carries the (workspace, job run, task run) of the queries a notebook ran;
    // joined to the task run timeline and the newest job name, it gives the job and task that
    // ran each notebook.
    internal static string NotebookTaskSql(int lineageDays, IEnumerable<string> notebookIds) => $@"
WITH runs AS (
  SELECT DISTINCT CAST(q.workspace_id AS STRING) AS workspace_id,
         q.query_source.notebook_id AS notebook_id,
         CAST(t.job_id AS STRING) AS job_id,
         t.task_key
  FROM system.query.history q
  JOIN system.lakeflow.job_task_run_timeline t
    ON t.run_id = q.query_source.job_info.job_task_run_id
   AND t.workspace_id = q.workspace_id
  WHERE q.start_time >= current_date() - INTERVAL {lineageDays} DAYS
    AND t.period_start_time >= current_date() - INTERVAL {lineageDays} DAYS
    AND q.query_source.notebook_id IN ({QuotedCsv(notebookIds)})),
jobs AS (
  SELECT CAST(workspace_id AS STRING) AS workspace_id, CAST(job_id AS STRING) AS job_id, name,
         ROW_NUMBER() OVER (PARTITION BY workspace_id, job_id ORDER BY change_time DESC) AS rn
  FROM system.lakeflow.jobs)
SELECT runs.workspace_id, runs.notebook_id, runs.job_id, jobs.name AS job_name, runs.task_key
FROM runs
LEFT JOIN jobs ON jobs.workspace_id = runs.workspace_id AND jobs.job_id = runs.job_id AND jobs.rn = 1";

    // The workspace notebook paths a job definition addresses, for_each_task bodies included.
    // A notebook task whose source is GIT, or that has no source on a job with a git_source,
    // is left out: its path is not a workspace path.
    internal static IEnumerable<string> WorkspaceNotebookPaths(Newtonsoft.Json.Linq.JObject job)
    {
        var settings = job?["settings"] as Newtonsoft.Json.Linq.JObject;
        bool gitJob = settings?["git_source"] is Newtonsoft.Json.Linq.JObject;
        var tasks = settings?["tasks"] as Newtonsoft.Json.Linq.JArray ?? [];

        foreach (var task in tasks)
        {
            var forEach = task["for_each_task"]?["task"];
            // A for_each task is checked both as itself and through its inner task, so a notebook
            // on either level is found.
            foreach (var current in forEach is null ? new[] { task } : new[] { task, forEach })
            {
                if (current["notebook_task"] is not Newtonsoft.Json.Linq.JObject nb)
                    continue;

                var path = nb["notebook_path"]?.ToString();
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                var source = nb["source"]?.ToString();
                // Only GIT, or no source at all on a job with git_source, excludes a path. An
                // explicit non-GIT source still yields it inside a git job.
                if (!(string.Equals(source, "GIT", StringComparison.OrdinalIgnoreCase) || (source is null && gitJob)))
                    yield return path;
            }
        }
    }

    // Fills name/path/language/is_deleted on the merge rows from the resolved location, and
    // reports how many notebooks were named from a path and how many from a job task.
    internal static (int Named, int FromTask) ApplyNotebookNames(
        IEnumerable<Dictionary<string, object?>> rows,
        IReadOnlyDictionary<(string Workspace, string NotebookId), NotebookNameInfo> found)
    {
        var named = 0;
        var fromTask = 0;

        foreach (var row in rows)
        {
            var key = row.TryGetValue("object_key", out var k) ? k?.ToString() : null;
            if (ParseNotebookKey(key) is not { } parsed || !found.TryGetValue(parsed, out var info))
                continue;

            // A name from a path wins over a task label. The counts are per row, so several rows
            // for one notebook are each counted.
            var name = BaseName(info.Path);
            if (name is not null)
                named++;
            else if ((name = info.TaskLabel) is not null)
                fromTask++;

            // Only columns the row already has are written; no row gains new keys.
            if (name is not null && row.ContainsKey("name"))
                row["name"] = TruncateName(name);
            if (info.Path is not null && row.ContainsKey("path"))
                row["path"] = info.Path;
            if (info.Language is not null && row.ContainsKey("language"))
                row["language"] = info.Language;
            // Written as the strings "true" and "false", not as a bool.
            if (info.Deleted is { } deleted && row.ContainsKey("is_deleted"))
                row["is_deleted"] = deleted ? "true" : "false";
        }

        return (named, fromTask);
    }

    // The resolution itself: audit log first, then the Jobs / Workspace API, then query
    // history -- so the slowest source is queried only for what the cheaper ones left open. Every
    // step is isolated: a missing permission or a system table that was not enabled costs nothing
    // but the id that stays.
    async Task ResolveNotebookNames(List<Dictionary<string, object?>> rows)
    {
        // Any failure outside the per-source guards, including one while collecting ids, leaves
        // every notebook named by its id rather than failing the run.
        try
        {
            var ids = rows
                .Select(r => r.TryGetValue("object_key", out var k) ? ParseNotebookKey(k?.ToString()) : null)
                .Where(x => x is not null)
                .Select(x => x!.Value)
                .Distinct()
                .ToList();

            // No notebook keys means no source is queried at all.
            if (ids.Count == 0)
                return;

            var found = new Dictionary<(string Workspace, string NotebookId), NotebookNameInfo>();

            if (_settings.NotebookNamesFromAudit)
                await RunNameSource("system.access.audit", nameof(DatabricksSettings.NotebookNamesFromAudit), () => NamesFromAudit(ids, Info));

            if (_settings.NotebookNamesFromJobs)
                await RunNameSource("Jobs / Workspace API", nameof(DatabricksSettings.NotebookNamesFromJobs), () => NamesFromJobs(ids, found, Info));

            if (_settings.NotebookNamesFromQueryHistory)
            {
                // Query history is the slowest source, so it is asked only for ids that the
                // earlier sources left without a path or without a deleted flag. An id that
                // already has both is skipped even if it has no task label yet.
                var unnamed = ids.Where(i => !found.TryGetValue(i, out var x) || x.Path == null || x.Deleted == null).ToList();
                if (unnamed.Count > 0)
                    await RunNameSource("system.query.history", nameof(DatabricksSettings.NotebookNamesFromQueryHistory), () => NamesFromQueryHistory(unnamed, Info));
            }

            var (named, fromTask) = ApplyNotebookNames(rows, found);

            _logger.LogInformation("Notebook names: {Total} notebook(s); {FromPath} named from a path ({Audit} audit log, {Jobs} Jobs / Workspace API), {FromTask} from a job task, {Unnamed} keep 'Notebook <id>'.",
                ids.Count, named, Count("audit"), Count("jobs"), fromTask, ids.Count - named - fromTask);

            int Count(string source) => found.Values.Count(i => i.PathSource == source);

            // Creates the entry on first use, so an id appears in found as soon as any source
            // returns a row for it, even when that row sets no field. The filter above therefore
            // tests the fields, not just the key.
            NotebookNameInfo Info((string Workspace, string NotebookId) id)
            {
                if (!found.TryGetValue(id, out var entry))
                    found[id] = entry = new NotebookNameInfo();
                return entry;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Notebook names not resolved ({Type}: {Msg}); notebooks keep their ids as names.", ex.GetType().Name, ex.Message);
        }
    }

    // Runs one source and says WHY it stopped: a permission on a system table and a table that
    // does not exist are opposite problems with opposite fixes -- grant versus workspace tier.
    // Any other failure is named by its exception type, with its message attached. The setting
    // that stops the attempt is named, because guessing it wastes a run per guess.
    async Task RunNameSource(string source, string setting, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Access denied and a missing feature need opposite fixes, so each gets its own text.
            // Every other failure is named by its type.
            var why = ex is DatabricksAccessDeniedException ? "access denied"
                : ex is DatabricksFeatureNotAvailableException ? "not available in this workspace"
                : ex.GetType().Name;

            _logger.LogWarning("Notebook names: {Source} not read ({Why}); those notebooks keep the next available name. Grant access, or set '{Setting}' to false to stop this read. Databricks said: {Msg}",
                source, why, setting, ex.Message);
        }
    }

    // Newest path and last action per notebook id from the audit log, read in chunks of 500
    // ids; a last action of deleteNotebook marks the notebook deleted.
    async Task NamesFromAudit(IReadOnlyCollection<(string Workspace, string NotebookId)> ids, Func<(string Workspace, string NotebookId), NotebookNameInfo> info)
    {
        var wanted = ids.ToHashSet();
        // Chunks of 500 keep the IN list bounded. Ids are deduplicated across workspaces, so the
        // result can hold a matching id from another workspace; wanted filters those rows out.
        foreach (var chunk in ids.Select(i => i.NotebookId).Distinct().Chunk(NotebookIdsPerStatement))
        {
            var sqlAudit = $@"{NotebookAuditSql(chunk)}";

            var rows = await ExecuteSqlAsync(sqlAudit, "notebook names: system.access.audit", null);

            foreach (var row in rows)
            {
                // A null cell becomes "", which never matches, because ParseNotebookKey rejects
                // empty parts.
                var key = (Cell(row, "workspace_id") ?? "", Cell(row, "notebook_id") ?? "");
                if (!wanted.Contains(key))
                    continue;

                var entry = info(key);
                if (NormalizeWorkspacePath(Cell(row, "path")) is { } path)
                {
                    entry.Path = path;
                    entry.PathSource = "audit";
                }

                if (Cell(row, "last_action") is { } last)
                    entry.Deleted = string.Equals(last, "deleteNotebook", StringComparison.Ordinal);
            }
        }
    }
}
