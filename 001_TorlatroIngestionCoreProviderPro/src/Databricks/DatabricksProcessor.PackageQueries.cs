/*
 * Turns the SQL queries a package supplies into saved Databricks entity outputs. In the built-in
 * flow, RunSqlQueriesFromPackage checks each query's type against the scan settings, runs it
 * (split by catalog and column chunk where the type allows), and then saves the rows, holds them
 * back for later steps, or adds them to the shared lineage and foreign-key lists. In custom mode,
 * ProcessCustomMode resolves only the parameters the queries mention and runs each one as a plain
 * package-defined query. RunOptional and LogUnavailable record scans the workspace cannot serve in
 * _skipped instead of failing. SetPackageQueries must be called before either runner, because both
 * read _packageQueries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// REST-sourced constraints that SaveConstraints appends after the SQL rows, skipping any whose
    /// Key the SQL already returned.
    /// </summary>
    private readonly List<RestConstraint> _restConstraints = new();
    private readonly List<DatabricksDependency> _restForeignKeys = new();
    private readonly HashSet<string> _scannedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Ordinal comparers make these keys case-sensitive, so "A" and "a" are kept as separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, string> _metricViewDefinitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Lineage rows from every lineage message type are added to this one list, and foreign-key
    /// rows go to _fkRelations. That is why those types never write their own empty file when
    /// switched off.
    /// </summary>
    private readonly List<DatabricksDependency> _dependencies = new();
    private readonly List<DatabricksDependency> _fkRelations = new();
    /// <summary>
    /// Stays empty until catalogs are resolved. While it is empty, chunked message types run as a
    /// single statement.
    /// </summary>
    private IReadOnlyList<string> _resolvedCatalogs = Array.Empty<string>();
    /// <summary>
    /// The default is an empty dictionary that ignores case. SetPackageQueries replaces this
    /// reference with the caller's dictionary and whatever comparer it uses.
    /// </summary>
    private IReadOnlyDictionary<string, QueryRequest> _packageQueries =
        new Dictionary<string, QueryRequest>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry is a message type and a short reason, such as "switched off", "access denied" or
    /// "not available in this workspace".
    /// </summary>
    private readonly List<(string MessageType, string Why)> _skipped = new();

    /// <summary>
    /// Internal and settable, so code in the same assembly can replace the real Task.Delay with one
    /// that returns at once.
    /// </summary>
    internal Func<TimeSpan, Task> DelayAsync { get; set; } = d => Task.Delay(d);

    private LineageSource _tableLineageSource = new("tableLineageSource", null, "system.access.table_lineage", null);
    private LineageSource _columnLineageSource = new("columnLineageSource", null, "system.access.column_lineage", null);

    /// <summary>
    /// Stores the injected services. The two HttpClient instances are kept as separate fields.
    /// </summary>
    public DatabricksProcessor(
        ILogger<DatabricksProcessor> logger,
        string outPath,
        HttpClient client,
        HttpClient bareClient,
        ITimeService timeService)
    {
        _logger = logger;
        _outPath = outPath;
        _client = client;
        _bareClient = bareClient;
        _timeService = timeService;
    }

    public void SetPackageQueries(IReadOnlyDictionary<string, QueryRequest> queries)
    {
        _packageQueries = queries;
    }

    // Fetches the tables' REST descriptions, at most `concurrency` at a time.
    // Results come back in input order.
    private async Task<(TableGetOutcome, JObject)[]> GetTablesBounded(
        IReadOnlyList<(string Catalog, string Schema, string Table)> tables, int concurrency)
    {
        (TableGetOutcome, JObject)[] results = new (TableGetOutcome, JObject)[tables.Count];
        // With no tables, the method returns the empty array without creating a semaphore or
        // starting any task.
        if (tables.Count == 0)
        {
            return results;
        }
        using SemaphoreSlim gate = new(concurrency);
        // Each task writes only to its own slot results[i], so the array keeps input order
        // whatever order the calls finish in. If any call throws, Task.WhenAll rethrows after all
        // tasks end.
        await Task.WhenAll(tables.Select(async (t, i) =>
        {
            await gate.WaitAsync();
            try
            {
                // The semaphore is released in finally, so a failing call still frees its slot for
                // the next table.
                results[i] = await GetTableOutcome(t.Catalog, t.Schema, t.Table);
            }
            finally
            {
                gate.Release();
            }
        }));
        return results;
    }

    // SQL rows first; REST constraints whose object_key the SQL did not return
    // are appended in the same column layout.
    private (string, string) SaveConstraints(List<object[]> sqlRows, IReadOnlyList<string> columns)
    {
        // With no columns from SQL, the REST rows are laid out in DefaultConstraintColumns order
        // instead.
        IReadOnlyList<string> effectiveColumns = columns.Count > 0 ? columns : DefaultConstraintColumns;
        int keyIndex = ColumnIndex(effectiveColumns, "object_key", 0);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (object[] row in sqlRows)
        {
            // Skips rows too short to have the key column, and the case where ColumnIndex returns
            // a negative index.
            if (keyIndex >= 0 && row.Length > keyIndex)
            {
                string? key = row[keyIndex]?.ToString();
                if (key != null)
                {
                    seen.Add(key);
                }
            }
        }

        List<object[]> merged = new(sqlRows);
        int added = 0;
        foreach (RestConstraint constraint in _restConstraints)
        {
            // seen.Add returns false for keys already present. This skips REST constraints the SQL
            // returned and also drops repeats within _restConstraints. Example: SQL keys {A, B}
            // and REST keys A, C, C give exactly one added row, for C.
            if (!seen.Add(constraint.Key))
            {
                continue;
            }
            // Builds the row by matching column names regardless of case. Columns other than the
            // four constraint fields are null, so the row lines up with the SQL rows.
            merged.Add(effectiveColumns.Select(col => col.ToLowerInvariant() switch
            {
                "object_key" => constraint.Key,
                "parent_object_key" => constraint.ParentKey,
                "constraint_name" => constraint.Name,
                "constraint_type" => constraint.Type,
                _ => (object?)null,
            }).ToArray()!);
            Track(constraint.Key);
            added++;
        }

        if (added > 0)
        {
            _logger.LogInformation("Constraints: {Sql} from SQL, {Rest} more from REST.", sqlRows.Count, added);
        }
        // The merged list holds the SQL rows first, in their original order, followed by the new
        // REST rows.
        return SaveEntity(merged, DatabricksEntityKey.Constraint);
    }

    /// <summary>
    /// Reads table identifiers from a serialized JSON document at
    /// data_sources.tables[*].identifier. Example:
    /// {"data_sources":{"tables":[{"identifier":"c.s.t"},{}]}} gives ["c.s.t"]. Blank input, a
    /// missing array, blank identifiers and malformed JSON all produce an empty result rather than
    /// an exception.
    /// </summary>
    internal static IReadOnlyCollection<string> SerializedSpaceTables(string? serialized)
    {
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return Array.Empty<string>();
        }
        try
        {
            if (JObject.Parse(serialized)["data_sources"]?["tables"] is not JArray tables)
            {
                return Array.Empty<string>();
            }
            return tables
                .Select(t => t["identifier"]?.ToString())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    internal static IReadOnlySet<string> ChunkedQueryKeysForTests => ChunkedQueryKeys;

    internal static IReadOnlySet<string> SqlEntityKeysForTests => SqlEntityKeys;

    internal bool IsEntityEnabled(string messageType) => IsEntityEnabled(messageType, _settings);

    /// <summary>
    /// Maps each message type to its scan setting. Job notebooks need both jobs and notebooks
    /// switched on. The WithheldMessageType arm evaluates to false, because IsWithheld matches that
    /// same type. Any type not listed is enabled.
    /// </summary>
    internal static bool IsEntityEnabled(string messageType, DatabricksSettings settings)
    {
        return messageType switch
        {
            "core_databricks_v2_notebook" => settings.ScanNotebooks,
            "core_databricks_v2_query" => settings.ScanNotebooks,
            "core_databricks_v2_constraint" => settings.ScanConstraints,
            "core_databricks_v2_tag" => settings.ScanTags,
            "core_databricks_v2_column_mask" => settings.ScanColumnMasks,
            "core_databricks_v2_row_filter" => settings.ScanRowFilters,
            "core_databricks_v2_warehouse" => settings.ScanWarehouses,
            "core_databricks_v2_job" => settings.ScanJobs,
            "core_databricks_v2_pipeline" => settings.ScanPipelines,
            "core_databricks_v2_job_notebook" => settings.ScanJobs && settings.ScanNotebooks,
            "core_databricks_v2_table_lineage" => settings.ScanLineage,
            "core_databricks_v2_column_lineage" => settings.ScanLineage,
            WithheldMessageType => !IsWithheld(messageType),
            _ => true,
        };
    }

    /// <summary>
    /// Returns the settings checkbox label for a message type, or null when the type has no
    /// checkbox.
    /// </summary>
    internal static string? CheckboxFor(string messageType)
    {
        if (!CheckboxByMessageType.TryGetValue(messageType, out string? checkbox))
        {
            return null;
        }
        return checkbox;
    }

    /// <summary>
    /// Chooses the error text for a fatal scan failure. A lineage-source exception gets a plain
    /// message. A type with a checkbox also tells the user they can untick it and restart. Any
    /// other type gets the generic message.
    /// </summary>
    private void LogRunFailure(Exception ex, string messageType)
    {
        if (ex is DatabricksLineageSourceException)
        {
            _logger.LogError(ex, "Failed to scan {MessageType}; failing the run. {Error}", messageType, ex.Message);
            return;
        }
        string? checkbox = CheckboxFor(messageType);
        if (checkbox != null)
        {
            _logger.LogError(ex,
                "Failed to scan {MessageType}; failing the run. If the scan principal is missing the permission this needs and cannot be granted it, untick '{Checkbox}' in the data source settings and start the next run with Restart.",
                messageType, checkbox);
            return;
        }
        _logger.LogError(ex, "Failed to scan {MessageType}; failing the run.", messageType);
    }

    // An optional scan the workspace cannot serve is logged and skipped;
    // anything else fails the run.
    private async Task<bool> RunOptional(DatabricksEntityKey entityKey, Func<Task> work)
    {
        try
        {
            await work();
            return true;
        }
        catch (DatabricksSourceUnavailableException ex)
        {
            LogUnavailable(entityKey.Name, ex);
            return false;
        }
        catch (Exception ex)
        {
            LogRunFailure(ex, entityKey.Name);
            throw;
        }
    }

    private void LogUnavailable(string messageType, Exception ex)
    {
        // The recorded reason is "access denied" only for DatabricksAccessDeniedException; every
        // other exception passed in is reported as not available.
        string why = ex is DatabricksAccessDeniedException ? "access denied" : "not available in this workspace";
        _skipped.Add((messageType, why));
        _logger.LogWarning(
            "{MessageType}: {Why}, scanned as if '{Checkbox}' were unticked -- no objects of this type in this run, and any scanned before are removed. Grant access to scan it, or untick '{Checkbox}' to make this explicit. Databricks said: {Reason}",
            messageType, why, CheckboxFor(messageType), CheckboxFor(messageType), ex.Message);
    }

    /// <summary>
    /// True only when the message has a not-found error code and also names an object under
    /// `system`. Example: "TABLE_OR_VIEW_NOT_FOUND ... `system`.`access`.`table_lineage`" matches,
    /// but the same code for a user table does not. Matching is case-sensitive.
    /// </summary>
    internal static bool IsSystemObjectMissing(string? message)
    {
        return message != null
            && (message.Contains("TABLE_OR_VIEW_NOT_FOUND", StringComparison.Ordinal)
                || message.Contains("SCHEMA_NOT_FOUND", StringComparison.Ordinal))
            && message.Contains("`system`.", StringComparison.Ordinal);
    }

    internal static bool IsFeatureNotAvailable(int status, JObject? body)
    {
        // HTTP 404 or 501 counts as unavailable whatever the body says. Other statuses depend on
        // error_code in the body.
        if (status is 404 or 501)
        {
            return true;
        }
        string? errorCode = body?["error_code"]?.ToString();
        return errorCode is "FEATURE_DISABLED" or "ENDPOINT_NOT_FOUND" or "NOT_IMPLEMENTED";
    }

    internal static bool IsAccessDenied(string? errorCode, string? message)
    {
        // && binds tighter than ||, so the result is true when the error code matches in any case,
        // or when a non-null message contains one of the three markers (matched case-sensitively).
        return string.Equals(errorCode, "PERMISSION_DENIED", StringComparison.OrdinalIgnoreCase)
            || message != null
                && (message.Contains("INSUFFICIENT_PERMISSIONS", StringComparison.Ordinal)
                    || message.Contains("PERMISSION_DENIED", StringComparison.Ordinal)
                    || message.Contains("SQLSTATE: 42501", StringComparison.Ordinal));
    }

    internal static bool IsWithheld(string messageType)
        => string.Equals(messageType, WithheldMessageType, StringComparison.Ordinal);

    /// <summary>
    /// Trims and ignores case, so " Custom " counts as custom mode if CustomProviderMode is
    /// "custom". A null mode is never custom.
    /// </summary>
    internal static bool IsCustomProviderMode(string? providerMode)
        => string.Equals(providerMode?.Trim(), CustomProviderMode, StringComparison.OrdinalIgnoreCase);

    private bool IsCustomMode => IsCustomProviderMode(_settings.ProviderMode);

    private async Task<IReadOnlyList<(string, string)>> RunSqlQueriesFromPackage()
    {
        List<(string, string)> emitted = new();
        foreach (KeyValuePair<string, QueryRequest> entry in _packageQueries)
        {
            string messageType = entry.Key;
            QueryRequest query = entry.Value;

            // Types that are not built-in go through RunPackageDefinedQuery, where a failure only
            // logs a warning and does not stop the run.
            if (!SqlEntityKeys.Contains(messageType))
            {
                _logger.LogInformation(
                    "Running package-defined query '{MessageType}' (not a built-in Databricks v2 message type).",
                    messageType);
                (string, string)? output = await RunPackageDefinedQuery(messageType, query);
                if (output.HasValue)
                {
                    emitted.Add(output.Value);
                }
                continue;
            }
            // A built-in type with blank SQL is skipped without writing any file, unlike a
            // switched-off type below.
            if (string.IsNullOrWhiteSpace(query.Query))
            {
                continue;
            }
            if (!IsEntityEnabled(messageType))
            {
                // A switched-off type still writes an empty file so earlier objects are removed.
                if (!LineageEntityKeys.Contains(messageType)
                    && !string.Equals(messageType, FkRelationMessageType, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty entity file replaces the last run's objects of this type. Lineage
                    // and FK relation rows go into shared lists instead, so they get no file of
                    // their own here.
                    emitted.Add(SaveEntityRaw(new List<object[]>(), messageType));
                }
                // Withheld and job-notebook types are left out of the skipped report.
                if (!IsWithheld(messageType) && !IsJobNotebook(messageType))
                {
                    _skipped.Add((messageType, "switched off"));
                }
                continue;
            }

            try
            {
                // Rendered once with no catalog or chunk override. The chunked path below renders
                // its own SQL for each chunk instead.
                string sql = RenderPackageSql(query.Query, BuildParameterDict(query, messageType, null, null));
                if (LineageEntityKeys.Contains(messageType))
                {
                    // Lineage rows keep self-references only when KeepSelfLineage is set. FK rows
                    // below never keep them.
                    await IngestRelationRows(sql, _dependencies, _settings.KeepSelfLineage);
                    continue;
                }
                if (string.Equals(messageType, FkRelationMessageType, StringComparison.OrdinalIgnoreCase))
                {
                    await IngestRelationRows(sql, _fkRelations, false);
                    continue;
                }
                if (IsJobNotebook(messageType))
                {
                    List<Dictionary<string, object>> jobRows = await ExecuteSqlAsync(sql, messageType, null);
                    // Job-notebook rows are held in _pendingJobNotebook rather than saved here.
                    _pendingJobNotebook = (messageType, jobRows.Select(dict => dict.Values.ToArray()).ToList());
                    continue;
                }

                List<Dictionary<string, object>>? namedRows = null;
                List<string> columns = new();
                List<object[]> positionalRows;
                // Splits the query by catalog and column chunk only for chunked types, and only
                // after at least one catalog has been resolved. Otherwise a single statement runs.
                if (ChunkedQueryKeys.Contains(messageType) && _resolvedCatalogs.Count > 0)
                {
                    IReadOnlyList<ColumnChunk> chunks = await PlanColumnChunks();
                    List<object[]>?[] perChunk = new List<object[]>?[chunks.Count];
                    List<string>?[] perChunkColumns = new List<string>?[chunks.Count];
                    // Math.Max keeps the limit at 1 or more, so a SqlStatementConcurrency of 0 or
                    // below runs chunks one at a time.
                    using (SemaphoreSlim gate = new(Math.Max(1, _settings.SqlStatementConcurrency)))
                    {
                        // Each chunk writes to its own index, so the rows are joined in plan
                        // order, not in the order statements finish. Example: 3 chunks with
                        // concurrency 2 run two statements, then the third, and are joined as
                        // chunk 0, 1, 2.
                        await Task.WhenAll(chunks.Select(async (chunk, index) =>
                        {
                            await gate.WaitAsync();
                            try
                            {
                                string chunkSql = RenderPackageSql(query.Query,
                                    BuildParameterDict(query, messageType, new[] { chunk.Catalog }, chunk));
                                List<string> chunkColumns = new();
                                List<Dictionary<string, object>> chunkRows =
                                    await ExecuteSqlAsync(chunkSql, ChunkContext(messageType, chunk), chunkColumns);
                                perChunk[index] = chunkRows.Select(dict => dict.Values.ToArray()).ToList();
                                perChunkColumns[index] = chunkColumns;
                            }
                            finally
                            {
                                gate.Release();
                            }
                        }).ToList());
                    }

                    positionalRows = new List<object[]>();
                    foreach (List<object[]>? chunkRows in perChunk)
                    {
                        if (chunkRows != null)
                        {
                            positionalRows.AddRange(chunkRows);
                        }
                    }
                    // The column names come from the first chunk that reported any. If none did,
                    // columns stays empty.
                    columns = perChunkColumns.FirstOrDefault(c => c != null && c.Count > 0) ?? columns;
                    _logger.LogInformation(
                        "{MessageType}: {Rows} row(s) across {Chunks} statement(s) over {Catalogs} catalog(s), up to {Concurrency} at a time.",
                        messageType, positionalRows.Count, chunks.Count, _resolvedCatalogs.Count,
                        Math.Max(1, _settings.SqlStatementConcurrency));
                }
                else
                {
                    namedRows = await ExecuteSqlAsync(sql, messageType, columns);
                    // A non-null scope filters the rows by workspace before they become positional
                    // arrays.
                    IReadOnlySet<string>? scope = await WorkspaceScopeFor(messageType);
                    if (scope != null)
                    {
                        namedRows = ApplyWorkspaceScope(messageType, namedRows, scope);
                    }
                    positionalRows = namedRows.Select(dict => dict.Values.ToArray()).ToList();
                }

                DatabricksEntityKey entityKey = DatabricksEntityKey.FromName(messageType);
                // Metric views, notebooks and constraints are held in pending fields for later
                // steps rather than saved now. A notebook is held only when named rows exist,
                // which the chunked path never sets.
                if (entityKey.Equals(DatabricksEntityKey.MetricView))
                {
                    _pendingMetricViewRows = positionalRows;
                }
                else if (entityKey.Equals(DatabricksEntityKey.Notebook) && namedRows != null)
                {
                    _pendingNotebookRows = namedRows;
                }
                else if (entityKey.Equals(DatabricksEntityKey.Constraint))
                {
                    _pendingConstraints = (positionalRows, columns);
                }
                else
                {
                    if (entityKey.Equals(DatabricksEntityKey.ColumnTable))
                    {
                        // Column-table rows are enriched from REST before they are saved.
                        await EnrichColumnTableFromRest(positionalRows, columns);
                    }
                    emitted.Add(SaveEntity(positionalRows, entityKey));
                }

                // The first value of each row, when not null or empty, is passed to Track. This
                // happens for held-back rows too.
                foreach (object[] row in positionalRows)
                {
                    if (row.Length == 0)
                    {
                        continue;
                    }
                    string? key = row[0]?.ToString();
                    if (!string.IsNullOrEmpty(key))
                    {
                        Track(key);
                    }
                }
                namedRows = null;
            }
            catch (DatabricksSourceUnavailableException ex) when (CheckboxFor(messageType) != null)
            {
                LogUnavailable(messageType, ex);
                // As in the switched-off case, an empty file clears earlier objects, except for
                // lineage types.
                if (!LineageEntityKeys.Contains(messageType))
                {
                    emitted.Add(SaveEntityRaw(new List<object[]>(), messageType));
                }
            }
            catch (Exception ex)
            {
                LogRunFailure(ex, messageType);
                throw;
            }
        }
        return emitted;
    }

    // A failing package-defined query is skipped with a warning, not fatal.
    private async Task<(string, string)?> RunPackageDefinedQuery(string messageType, QueryRequest query)
    {
        // Blank SQL and any exception both return null, so the caller emits nothing for this
        // query.
        if (string.IsNullOrWhiteSpace(query.Query))
        {
            return null;
        }
        try
        {
            string sql = RenderPackageSql(query.Query, BuildParameterDict(query, messageType, null, null));
            List<object[]> rows = (await ExecuteSqlAsync(sql, messageType, null))
                .Select(dict => dict.Values.ToArray())
                .ToList();
            foreach (object[] row in rows)
            {
                if (row.Length == 0)
                {
                    continue;
                }
                string? key = row[0]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    Track(key);
                }
            }
            // The output is saved under the message type as given, without mapping it to a
            // DatabricksEntityKey.
            return SaveEntityRaw(rows, messageType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Skipping package-defined query {MessageType}: {Msg}", messageType, ex.Message);
            return null;
        }
    }

    private bool AnyQueryReferences(string paramName)
        => _packageQueries.Values.Any(q => ReferencesParam(q, paramName));

    private static bool ReferencesParam(QueryRequest query, string paramName)
    {
        string? text = query.Query;
        // Plain substring test that ignores case. Example: ":CATALOGS" in a query counts as a
        // reference to "catalogs". A longer name that begins with the same text also counts.
        return text != null && text.Contains(":" + paramName, StringComparison.OrdinalIgnoreCase);
    }

    // Custom mode resolves only the parameters the package queries use, then
    // runs every package query as-is.
    private async Task<IReadOnlyCollection<(string, string)>> ProcessCustomMode()
    {
        // Resets state first, so a parameter that is not referenced, or fails to resolve, stays
        // empty.
        _metastoreId = string.Empty;
        _workspaceId = string.Empty;
        _resolvedCatalogs = Array.Empty<string>();

        if (AnyQueryReferences("metastore_id"))
        {
            // Each resolution failure is logged as a warning, and the run carries on with the
            // empty value.
            try
            {
                string? metastoreId = await ResolveMetastoreId();
                _metastoreId = metastoreId ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Custom mode: metastore_id unresolved ({Msg}).", ex.Message);
            }
        }
        if (AnyQueryReferences("workspace_id"))
        {
            try
            {
                _workspaceId = ResolveWorkspaceId(_opts.WorkspaceId, _hostname);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Custom mode: workspace_id unresolved ({Msg}).", ex.Message);
            }
        }
        if (AnyQueryReferences("catalogs"))
        {
            try
            {
                _resolvedCatalogs = await ResolveCatalogsToScan();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Custom mode: catalogs unresolved ({Msg}).", ex.Message);
            }
        }

        // Catalogs count as missing only when some query needs them. A run whose queries never
        // mention :catalogs is unaffected.
        bool noCatalogs = _resolvedCatalogs.Count == 0 && AnyQueryReferences("catalogs");
        if (noCatalogs)
        {
            _logger.LogWarning(
                "Custom mode: no catalog to scan ({Include} included, {Exclude} excluded, none visible to the principal after the filters); the package queries that use :catalogs are skipped. Check the catalog selection and the principal's BROWSE / USE CATALOG grants.",
                _settings.CatalogsIncludeList.Count, _settings.CatalogsExcludeList.Count);
        }

        List<(string, string)> result = new();
        foreach (KeyValuePair<string, QueryRequest> entry in _packageQueries)
        {
            if (noCatalogs && ReferencesParam(entry.Value, "catalogs"))
            {
                continue;
            }
            (string, string)? output = await RunPackageDefinedQuery(entry.Key, entry.Value);
            if (output.HasValue)
            {
                result.Add(output.Value);
            }
        }
        _logger.LogInformation("Databricks custom mode: emitted {Count} query outputs.", result.Count);
        return result;
    }
}
