/*
 * Runs one Databricks metadata scan and returns a (Name, Rows) entry for each entity it saves.
 * Process clears the state left by any earlier run and stores the options. It then either hands
 * off to custom mode, or checks the package queries, resolves the metastore and catalogs, and runs
 * the package SQL. After that it saves results held back until later: constraints, notebooks,
 * job-notebook links, metric views, and the optional scans, each guarded on its own. Last, it
 * saves the collected lineage and foreign-key edges, keeping only those whose endpoints were
 * scanned. IngestRelationRows turns SQL result rows into dependency records and appends them to a
 * list the caller supplies.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    /// <summary>
    /// Endpoints are taken by position, not by column name: the first value of each row is the
    /// source and the second is the target.
    /// </summary>
    private async Task IngestRelationRows(string sql, List<DatabricksDependency> sink, bool keepSelfEdges)
    {
        foreach (Dictionary<string, object> row in await ExecuteSqlAsync(sql))
        {
            object[] values = row.Values.ToArray();
            // A null cell or a missing position gives a null endpoint. For example, a row with the
            // values "a","b" gives from "a" and to "b".
            string? from = values.Length > 0 ? values[0]?.ToString() : null;
            string? to = values.Length > 1 ? values[1]?.ToString() : null;

            // With notebook scanning off, notebook endpoints fall back to the containing JOB/QUERY
            // key carried in the fallback columns.
            if (!_settings.ScanNotebooks) { from = NotebookEndpointFallback(from, row, FromFallbackColumn); }
            if (!_settings.ScanNotebooks) { to = NotebookEndpointFallback(to, row, ToFallbackColumn); }

            // With notebook scanning on, each endpoint's notebook association rides on the edge;
            // UpgradeNotebookEndpoints decides the final endpoint.
            string? fromNotebook = _settings.ScanNotebooks ? NotebookKeyOfJobEndpoint(from, row, FromNotebookColumn) : null;
            // With ScanNotebooks off, both notebook keys stay null, so the dependency carries no
            // notebook association.
            string? toNotebook = _settings.ScanNotebooks ? NotebookKeyOfJobEndpoint(to, row, ToNotebookColumn) : null;

            // An endpoint that is still empty after any fallback cannot be keyed, so the row is
            // dropped without being counted.
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            {
                continue;
            }

            // Uses ordinary string equality. When keepSelfEdges is true, an edge such as "a" to
            // "a" is kept.
            if (!keepSelfEdges && from == to)
            {
                continue;
            }

            // Nothing is deduplicated here, so repeated source rows add repeated entries to the
            // sink.
            sink.Add(new DatabricksDependency
            {
                FromObjectKey = from,
                ToObjectKey = to,
                FromNotebookKey = fromNotebook,
                ToNotebookKey = toNotebook,
            });
        }
    }

    /// <summary>Imports Unity Catalog metadata from package SQL (DBSQLCLI v2) with trait hints.</summary>
    public async Task<IReadOnlyCollection<(string Name, string Rows)>> Process(
        DatabricksConnectionOptions opts,
        DatabricksSettings settings)
    {
        // Fields on this instance hold results between calls. Without this reset, a second Process
        // call would mix keys, edges and pending rows from the previous run into the new output.
        _scannedKeys.Clear();
        _scannedKeysIgnoreCase = null;
        _dependencies.Clear();
        _skipped.Clear();
        _fkRelations.Clear();
        _metricViewDefinitions.Clear();
        _pendingMetricViewRows = null;
        _pendingNotebookRows = null;
        _pendingJobNotebook = null;
        _pendingConstraints = null;
        _restConstraints.Clear();
        _restForeignKeys.Clear();
        // The null-forgiving operator clears a non-nullable field; it stays empty until something
        // assigns it again.
        _metastoreName = null!;
        _notebookEndpointsRemapped = 0;
        _notebookEndpointsWithoutFallback = 0;
        _notebookEndpointsUpgraded = 0;
        _notebookEndpointsKeptOnJob = 0;
        ResetWorkspaceScope();

        _opts = opts;
        _settings = settings;
        _hostname = DatabricksProvider.NormalizeBaseUrl(opts.Hostname);
        ResolveLineageSources();

        // Custom mode returns its own result and skips everything below, including the workspace
        // id and the package query check.
        if (IsCustomMode)
        {
            return await ProcessCustomMode();
        }

        _workspaceId = ResolveWorkspaceId(_opts.WorkspaceId, _hostname);

        // A required key is any SqlEntityKeys entry that is not in OptionalSqlEntityKeys. It
        // counts as missing if the package lacks the key or its query is only whitespace, such as
        // "  ". All missing keys are reported in a single exception.
        var missingQueries = SqlEntityKeys
            .Where(k => !OptionalSqlEntityKeys.Contains(k))
            .Where(k => !_packageQueries.ContainsKey(k) || string.IsNullOrWhiteSpace(_packageQueries[k].Query))
            .ToList();
        if (missingQueries.Count > 0)
        {
            throw new InvalidOperationException(
                $"Databricks v2 package missing query definitions for: {string.Join(", ", missingQueries)}. Update the core_databricks_v2 package and re-deploy.");
        }

        var metastoreId = await ResolveMetastoreId();
        // A null metastore id ends the run with an exception before any catalog or package query
        // runs.
        _metastoreId = metastoreId ?? throw new InvalidOperationException("Could not resolve metastore_id");

        List<(string Name, string Rows)> result = [];

        await WarmUpWarehouse();

        _resolvedCatalogs = await ResolveCatalogsToScan();
        // Returns an empty list here, so no sentinel, metastore or dependency entries are
        // produced.
        if (_resolvedCatalogs.Count == 0)
        {
            _logger.LogWarning(
                "Databricks scan aborted: principal sees no catalogs after applying include/exclude filters. Verify BROWSE grant on the metastore and SELECT on system.information_schema.");
            return result;
        }

        result.AddRange(await RunSqlQueriesFromPackage());

        // Pending values are saved only when set. When one is null, no entry for that entity is
        // added at all, unlike the optional scans below, which add an empty one.
        if (_pendingConstraints is { } pc)
        {
            result.Add(SaveConstraints(pc.Rows, pc.Columns));
        }

        if (_pendingNotebookRows is { } pendingNotebookRows)
        {
            // Names are resolved before the rows are turned into arrays, so any changes made to
            // the dictionaries reach the saved rows.
            await ResolveNotebookNames(pendingNotebookRows);
            result.Add(SaveEntity(
                pendingNotebookRows.Select(d => d.Values.ToArray()).ToList(),
                DatabricksEntityKey.Notebook));
        }

        if (_pendingJobNotebook is { } pendingJobNotebook)
        {
            result.Add(SaveJobNotebookLinks(pendingJobNotebook.Item1, pendingJobNotebook.Item2));
        }

        LogNotebookFallbackSummary();

        result.Add(SaveEntity(
            new List<object[]>
            {
                BuildMetastoreRow()
            },
            DatabricksEntityKey.Metastore));
        // The metastore is tracked under its prefixed id; an id "abc" becomes "mst:abc".
        Track($"mst:{_metastoreId}");

        // metric_view_column rows are derived from the metric view definitions,
        // not from system.information_schema.
        var mvColumns = await ScanMetricViewColumns();
        result.Add(SaveAndTrack(
            mvColumns.Select(x => x.ToRow()).ToList(),
            DatabricksEntityKey.MetricViewColumn,
            mvColumns.Select(x => x.UniqueId)));

        if (_pendingMetricViewRows is not null)
        {
            var mvRows = _pendingMetricViewRows
                .Select(r =>
                {
                    // The first column is the lookup key. Each row gains exactly one trailing
                    // column: the matching definition, or null when none was recorded.
                    var defn = r.Length > 0 && r[0]?.ToString() is { } key && _metricViewDefinitions.TryGetValue(key, out var d) ? d : null;
                    return r.Append(defn).ToArray();
                })
                .ToList();
            result.Add(SaveEntity(mvRows, DatabricksEntityKey.MetricView));
        }

        var optionalScans = new[]
        {
            (Enabled: _settings.ScanExternalLocations, Key: DatabricksEntityKey.ExternalLocation),
            (Enabled: _settings.ScanMlModels, Key: DatabricksEntityKey.MlModel),
            (Enabled: _settings.ScanDashboards, Key: DatabricksEntityKey.Dashboard),
            (Enabled: _settings.ScanGenieSpaces, Key: DatabricksEntityKey.GenieSpace)
        };
        // This loop only records skip reasons. Storage credentials are not in the list, so
        // switching them off adds no skipped entry.
        foreach (var (Enabled, Key) in optionalScans)
        {
            if (!Enabled)
            {
                _skipped.Add((Key.Name, "switched off"));
            }
        }

        // Each optional entity runs on its own: one failure must not abort the rest of the scan.
        if (!_settings.ScanExternalLocations || !await RunOptional(DatabricksEntityKey.ExternalLocation, async () =>
                result.Add(await ScanAndSave<DatabricksExternalLocation>(DatabricksEntityKey.ExternalLocation,
                    ScanExternalLocations))))
        {
            // Switched off or failed: save an empty sentinel.
            result.Add(SaveEntity([], DatabricksEntityKey.ExternalLocation));
        }

        // The || short-circuits: when the switch is off, RunOptional is never called. Either way
        // the sentinel below is saved.
        if (!_settings.ScanStorageCredentials || !await RunOptional(DatabricksEntityKey.StorageCredential, async () =>
                result.Add(await ScanAndSave<DatabricksStorageCredential>(
                    DatabricksEntityKey.StorageCredential,
                    ScanStorageCredentials))))
        {
            result.Add(SaveEntity([], DatabricksEntityKey.StorageCredential));
        }

        if (!_settings.ScanMlModels || !await RunOptional(DatabricksEntityKey.MlModel, async () =>
                result.Add(await ScanAndSave<DatabricksMlModel>(DatabricksEntityKey.MlModel,
                    ScanMlModels))))
        {
            result.Add(SaveEntity([], DatabricksEntityKey.MlModel));
        }

        if (!_settings.ScanDashboards || !await RunOptional(DatabricksEntityKey.Dashboard, async () =>
            {
                var (dashboards, datasets) = await ScanDashboards();
                result.Add(SaveAndTrack(
                    dashboards.Select(x => x.ToRow()).ToList(),
                    DatabricksEntityKey.Dashboard,
                    dashboards.Select(x => x.UniqueId)));
                result.Add(SaveAndTrack(
                    datasets.Select(x => x.ToRow()).ToList(),
                    DatabricksEntityKey.DashboardDataset,
                    datasets.Select(x => x.UniqueId)));
            }))
        {
            // Dashboards and their datasets come from one scan, so both get empty sentinels
            // together.
            result.Add(SaveEntity([], DatabricksEntityKey.Dashboard));
            result.Add(SaveEntity([], DatabricksEntityKey.DashboardDataset));
        }

        if (!_settings.ScanGenieSpaces || !await RunOptional(DatabricksEntityKey.GenieSpace, async () =>
            {
                var (spaces, samples) = await FetchGenie();
                result.Add(SaveAndTrack(
                    spaces.Select(x => x.ToRow()).ToList(),
                    DatabricksEntityKey.GenieSpace,
                    spaces.Select(x => x.UniqueId)));
                result.Add(SaveAndTrack(
                    samples.Select(x => x.ToRow()).ToList(),
                    DatabricksEntityKey.GenieSampleQuery,
                    samples.Select(x => x.UniqueId)));
            }))
        {
            // Spaces and sample queries are fetched together, so both get empty sentinels
            // together.
            result.Add(SaveEntity([], DatabricksEntityKey.GenieSpace));
            result.Add(SaveEntity([], DatabricksEntityKey.GenieSampleQuery));
        }

        // Collapse duplicate lineage rows on the (FromObjectKey, ToObjectKey) pair so
        // a single logical edge backed by N source rows becomes one Dependency.
        // Notebook endpoints are upgraded first, before the dedupe and the scope filter.
        var dependencies = UpgradeNotebookEndpoints(_dependencies)
            .GroupBy(d => (d.FromObjectKey, d.ToObjectKey))
            .Select(g => g.First())
            .ToList();

        // Only keep edges that reference at least one scanned object. Otherwise
        // Torlatro creates spurious parent-less stubs for whatever the other end belongs to.
        var internalDependencies = dependencies
            .Where(d => _scannedKeys.Contains(d.FromObjectKey) || _scannedKeys.Contains(d.ToObjectKey))
            .ToList();

        result.Add(SaveEntity(internalDependencies.Select(x => x.ToRow()).ToList(), DatabricksEntityKey.Dependency));
        _logger.LogInformation("Emitted {Count} dependency edges", internalDependencies.Count);

        LogNotebookUpgradeSummary();

        // A self-edge has the same object on both ends.
        var selfEdges = internalDependencies.Count(d => d.FromObjectKey == d.ToObjectKey);
        if (selfEdges > 0)
        {
            _logger.LogInformation(
                "{Count} of them are self-lineage (an object that feeds itself, such as a table rewritten in place); set 'KeepSelfLineage' to false to drop them.",
                selfEdges);
        }

        // Edges dropped by the internal-dependency filter above vs. edges emitted that
        // reference an object outside the scanned set.
        var droppedExternal = dependencies.Count - internalDependencies.Count;
        var halfExternal = internalDependencies.Count(d => !_scannedKeys.Contains(d.FromObjectKey) || !_scannedKeys.Contains(d.ToObjectKey));
        if (droppedExternal > 0 || halfExternal > 0)
        {
            _logger.LogWarning(
                "Lineage scope: {Dropped} edge(s) dropped because NEITHER endpoint was scanned, and {Half} emitted edge(s) have one endpoint outside the scanned scope (those resolve only if another data source supplies the object). Widen the catalog / qualified-schema lists or raise LineageDays if lineage looks thinner than the source system shows.",
                droppedExternal, halfExternal);
        }

        // FK relations: only edges with both endpoints scanned, one row per (fromTable, toTable).
        _fkRelations.AddRange(_restForeignKeys);
        var fkRelations = _fkRelations
            .Where(d => _scannedKeys.Contains(d.FromObjectKey) && _scannedKeys.Contains(d.ToObjectKey))
            .GroupBy(d => (d.FromObjectKey, d.ToObjectKey))
            .Select(g => g.First())
            .ToList();
        result.Add(SaveEntity(fkRelations.Select(x => x.ToRow()).ToList(), DatabricksEntityKey.FkRelation));
        _logger.LogInformation("Emitted {Count} foreign-key edges", fkRelations.Count);

        // Logged last so that it includes the switched-off entries recorded above.
        LogSkippedSummary();

        // Holds one entry per saved entity, in save order, including empty sentinels.
        return result;
    }
}
