/*
 * Reads a Qlik Sense repository through a QRS client and each app's internals through the engine,
 * and returns one (fileName, jsonContent) entry per entity kind plus a relation file. Streams and
 * apps are fetched and saved first. Each app in scope is then scanned one at a time: its metadata
 * is added to per-kind lists and fed into a QlikSourceLineageBuilder, while denied or
 * out-of-memory apps are set aside and listed through QRS later. After the loop the builder is
 * finished in a fixed order before source tables and relations are built. The stream and app
 * entries saved early are overwritten in place when writer-app nodes appear.
 */
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    // Test seam: the QRS client the run reads the repository through.
    internal Func<QrsRestClient>? QrsConnector { get; init; }

    /// <summary>
    /// Runs the whole scan. It returns only when every step succeeds; any exception, including the
    /// empty-scope failure below, leaves the caller with no files at all.
    /// </summary>
    public async Task<IReadOnlyCollection<(string fileName, string jsonContent)>> Process(CancellationToken ct = default)
    {
        // Entries are appended in emission order, streams first. Some positions are remembered so
        // they can be replaced later rather than duplicated.
        var result = new List<(string fileName, string jsonContent)>();

        // The QrsConnector seam wins when set. Otherwise a client is built from the logger factory
        // and connection options, and it is disposed when the method exits.
        using var qrs = QrsConnector?.Invoke() ?? new QrsRestClient(_loggerFactory, _connectionOptions);

        // One engine REST client per run, shared by every app session and the discovery pass.
        var ownedEngineRest = EngineRest == null && NeedsEngineRest
            ? new QlikEngineRestClient(_connectionOptions)
            : null;

        // The try/finally makes sure an engine client created by this run is disposed even when
        // the run throws.
        try
        {
        // A client already assigned to EngineRest is kept. The owned one fills the property only
        // when it was null and NeedsEngineRest held.
        EngineRest ??= ownedEngineRest;

        // This line is written only when something was pinned or ignored. It is flagged as a
        // warning when at least one scriptVariables entry was ignored.
        if (_pinned.Count > 0 || _pinnedIgnored > 0)
            await SummaryLine($"script variables: {_pinned.Count} pinned by scriptVariables " +
                $"({string.Join(", ", _pinned.Keys)}), {_pinnedIgnored} entries ignored (not name=value, " +
                "an empty value or one holding $(, or a name given twice)", _pinnedIgnored > 0);

        _logger.LogInformation("Fetching streams from QRS API...");
        var rawStreams = await qrs.GetStreams(ct);
        // Streams are parsed before apps because ParseApps needs them to place each app.
        var streams = ParseStreams(rawStreams);
        _logger.LogInformation("Found {Count} streams", streams.Count);

        _logger.LogInformation("Fetching apps from QRS API...");
        var rawApps = await qrs.GetApps(ct);
        // The corpus, when configured, receives the raw QRS apps before parsing and scoping drop
        // any of them.
        _corpus?.SetApps(rawApps);
        var apps = ParseApps(rawApps, streams);
        _logger.LogInformation("Found {Count} apps", apps.Count);

        // Apps with no stream - private apps and apps in a personal workspace - are listed by QRS with
        // an empty streamId. They move under a stream of their own instead of becoming root objects.
        var emittedStreams = WithUnpublishedAppsStream(streams, apps);
        // WithUnpublishedAppsStream only ever appends, so a longer list means the extra stream is
        // the last element, which is why [^1] names it.
        if (emittedStreams.Count > streams.Count)
            _logger.LogInformation("Qlik: {Count} apps have no stream and are placed under '{Name}'",
                apps.Count(a => string.IsNullOrEmpty(a.StreamId)), emittedStreams[^1].Name);

        // The index of the stream entry is kept so it can be overwritten once writer-app streams
        // are known.
        var streamsFile = result.Count;
        result.Add(SaveEntity(emittedStreams.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Stream));

        // Apps came back but none survived ParseApps. Continuing would emit a snapshot with zero apps
        // and remove every app from the catalogue. Fail the run instead.
        if (apps.Count == 0 && rawApps.Count > 0)
        {
            // With a scope configured, the likely cause is a scope that matches no app on this server.
            var failingScope = _settings.ApplicationIds.Count > 0 || _settings.IncludeStreams.Count > 0 || _settings.PublishedOnly;
            // The scope message is chosen when any of ApplicationIds, IncludeStreams or
            // PublishedOnly is set. For example, 40 raw apps with an IncludeStreams list that
            // matches no stream name gives the scope message quoting 40.
            var scopeError = failingScope
                ? $"Qlik: QRS returned {rawApps.Count} apps but the configured scope matched NONE of them - " +
                  "check ApplicationIds (GUIDs, not names), IncludeStreams (stream NAMES) and PublishedOnly. " +
                  "Continuing would remove every app from the catalogue."
                : $"Qlik: QRS returned {rawApps.Count} apps but none survived parsing.";
            _logger.LogError(scopeError);
            await IngestionLogWarning(scopeError);
            // Throwing discards every entry gathered so far, so no partial snapshot is returned.
            // The finally block still disposes the owned engine client.
            throw new InvalidOperationException(scopeError);
        }

        _logger.LogInformation("Fetching data connections from QRS API...");
        var rawDc = await qrs.GetDataConnections(ct);
        var dataConnections = ParseDataConnections(rawDc);

        // Remove the connections the administrators configured by Id or Name, BEFORE the lineage is built,
        // so no source table points at a connection that is not emitted.
        var exclusion = new QlikConnectionExclusion(
            _settings.ExcludeDataConnections, ExcludedByName(dataConnections, _settings));
        // The ids are taken once here and used at emission time. unmatchedExclusions counts
        // configured patterns that matched no connection, and it turns the exclusion summary into
        // a warning.
        var excludedConnectionIds = ExcludedConnectionIds(dataConnections, exclusion);
        var unmatchedExclusions = exclusion.PatternsMatchingNone(dataConnections);

        // The corpus and the lineage steps see every connection, including excluded ones;
        // exclusion is applied when connections are emitted.
        _corpus?.SetConnections(dataConnections);
        _logger.LogInformation("Found {Count} data connections", dataConnections.Count);

        _logger.LogInformation("Fetching app internals via Engine API (port {Port})...", _connectionOptions.EnginePort);

        var allSheets = new List<QlikSheet>();
        var allCharts = new List<QlikChart>();
        var allTables = new List<QlikTable>();
        var allFields = new List<QlikField>();
        var allMasterMeasures = new List<QlikMasterMeasure>();
        var allMasterDimensions = new List<QlikMasterDimension>();
        var allVariables = new List<QlikVariable>();
        var allBookmarks = new List<QlikBookmark>();

        // MaxApps is the operational cap: 0 scans everything, N stops after the first N - for a bounded
        // first run or resumable scan, never for steady state (the rest would diff away as deletions).
        var appsToScan = _settings.MaxApps > 0 ? apps.Take(_settings.MaxApps).ToList() : apps;
        // The warning appears only when the cap actually cuts the list. For example, MaxApps=50
        // with 120 apps opens 50 and warns; MaxApps=200 with 120 apps stays silent.
        if (appsToScan.Count < apps.Count)
        {
            var capNote = $"Qlik: MaxApps={_settings.MaxApps} - opening {appsToScan.Count} of {apps.Count} " +
                "apps. Apps beyond the cap are NOT scanned and will be diffed away as deletions; " +
                "use this for a bounded first run, never for steady state.";
            _logger.LogWarning(capNote);
            await IngestionLogWarning(capNote);
        }

        // The builder carries the exclusion so the lineage it builds can consult it. It is created
        // even when EmitSourceLineage is off, because later steps call it unconditionally.
        var sourceLineage = new QlikSourceLineageBuilder { Exclusion = exclusion };

        var allScriptSections = new List<QlikScriptSection>();

        // STORE directives, collected across the loop and placed after every app has contributed.
        var allStoreTargets = new List<(QlikApp App, IReadOnlyCollection<QlikTable> Tables, QlikScriptStoreTarget Store)>();
        // This counter and scriptSqlSourceNodes feed only the script-sections log line after the
        // source tables are saved.
        var scriptAttributedTables = 0;
        var scriptSqlSourceNodes = 0;

        // File sources placed by a script naming their connection, and the script's file reads, drawn
        // after every app has contributed.
        var enrichedFileSources = 0;
        var allScriptFileReads = new List<(QlikApp App, QlikScriptFileSource Read)>();

        // Apps the scan was denied: catalogued and reported instead of failing the run.
        var deniedApps = new List<QlikApp>();

        // Apps skipped for running out of memory; the tables read for them are still taken below.
        var memorySkippedApps = new List<QlikApp>();
        var masterReferencesResolved = 0;

        // Resident loads, gathered per app beside their tables; they become table->table lineage edges.
        var residentLoads = 0;
        // Counts apps, not includes: an app with three refused includes adds one.
        var appsWithRefusedIncludes = 0;
        var allResidentLoads = new List<(
            IReadOnlyCollection<QlikTable> Tables,
            IReadOnlyCollection<QlikScriptResidentLoad> Loads,
            IReadOnlyDictionary<string, QlikScriptTableSource> Sources)>();
        // Per-app include statistics are summed here for the includes summary line.
        var includeTotals = new QlikIncludeStats();
        var masterReferencesUnresolved = 0;

        // One reader of include files, shared by every app.
        var includeText = IncludeTextEnabled
            ? new QlikIncludeTextSource(
                dataConnections,
                Math.Min(Math.Max(_settings.EngineRetryCount, 0), 1),
                _settings.EngineRetryDelayMs,
                _pinned)
            : null;
        // includeText exists only when IncludeTextEnabled. Its retry count is EngineRetryCount
        // clamped to 0..1, so 3 becomes 1 and -2 becomes 0. appIncludeText gathers statistics for
        // the includes summary, and its HasProblems flag makes that line a warning.
        var appIncludeText = new QlikIncludeTextStats();

        // Apps are scanned strictly one after another. Each waits AppDelayMs (when positive) and
        // then for engine capacity before its session opens.
        foreach (var app in appsToScan)
        {
            if (_settings.AppDelayMs > 0)
                await Task.Delay(_settings.AppDelayMs, ct);
            await WaitForEngineCapacity(ct);
            _logger.LogInformation("  Processing app: {AppName} ({AppId})", app.Name, app.Id);

            // Denied and memory-skipped lists are handed in so the scan can record such apps. A
            // null result skips the rest of the iteration, after CheckOutOfMemorySkips has
            // compared the running skips with the number of apps in scope.
            var metadata = await ScanAppOrSkipDenied(app, () => ReadAppMetadata(app, ct), deniedApps, ct, memorySkippedApps);
            if (metadata == null) { await CheckOutOfMemorySkips(memorySkippedApps, appsToScan.Count); continue; }

            // Includes the engine refused are read as text and spliced into the script before it is used below.
            if (includeText != null && metadata.Includes.Refused > 0 && metadata.RawScript != null)
                metadata = await ResolveIncludeTextAsync(includeText, metadata, appIncludeText, ct);

            // Scan results are copied onto the QRS app object so the app rows saved after the loop
            // carry them. HasSectionAccess keeps the QRS value when the metadata gives null.
            app.HasScript = metadata.App.HasScript;
            app.HasSectionAccess = metadata.App.HasSectionAccess ?? app.HasSectionAccess;
            app.LoadScriptLineCount = metadata.App.LoadScriptLineCount;
            app.LoadScriptSectionCount = metadata.App.LoadScriptSectionCount;
            app.LineageCount = metadata.App.LineageCount;

            // The counts are summed across apps and only logged beside the master item relations.
            var (resolved, unresolved) = ResolveMasterItemReferences(metadata);
            masterReferencesResolved += resolved;
            masterReferencesUnresolved += unresolved;

            ObserveLineage(app.Id, metadata.Lineage, metadata.Tables);

            // Annotation and the other source-lineage feeds in this loop are skipped entirely when
            // EmitSourceLineage is off.
            if (_settings.EmitSourceLineage)
                sourceLineage.Annotate(app, metadata.Tables, metadata.Lineage, dataConnections);

            allScriptSections.AddRange(metadata.ScriptSections);
            includeTotals.Add(metadata.Includes);
            // Each STORE is paired with its app and that app's tables, because AddStoreTargets
            // runs after the loop when the per-app metadata is no longer in scope.
            allStoreTargets.AddRange(metadata.ScriptStoreTargets.Select(
                s => (app, (IReadOnlyCollection<QlikTable>)metadata.Tables, s)));

            if (_settings.EmitSourceLineage)
            {
                foreach (var fileSource in metadata.ScriptFileSources)
                {
                    // Counts only the file sources the builder actually enriched; this number is
                    // reported as placed by a script naming their connection.
                    if (sourceLineage.EnrichFileSource(fileSource, dataConnections)) enrichedFileSources++;
                }
                allScriptFileReads.AddRange(metadata.ScriptFileReads.Select(read => (app, read)));
            }

            if (_settings.EmitSourceLineage)
                foreach (var scriptSource in metadata.ScriptSqlSources)
                    if (sourceLineage.AddScriptSource(app, scriptSource, dataConnections)) scriptSqlSourceNodes++;

            // Script table attribution runs whether or not source lineage is emitted.
            scriptAttributedTables += AttributeTablesFromScript(metadata, sourceLineage);

            // Resident loads are kept together with the tables and script table sources of the
            // same app, so the builder can resolve names within one app's model.
            allResidentLoads.Add((metadata.Tables, metadata.ScriptResidentLoads, metadata.ScriptTableSources));
            residentLoads += metadata.ScriptResidentLoads.Count;
            if (metadata.Includes.Refused > 0) appsWithRefusedIncludes++;

            allSheets.AddRange(metadata.Sheets);
            allTables.AddRange(metadata.Tables);
            // Apps without an Id add no tables to the corpus, although their tables are still
            // emitted.
            if (app.Id != null)
                _corpus?.AddAppTables(app.Id, metadata.Tables);
            allMasterMeasures.AddRange(metadata.MasterMeasures);
            allMasterDimensions.AddRange(metadata.MasterDimensions);
            allVariables.AddRange(metadata.Variables);
            allBookmarks.AddRange(metadata.Bookmarks);

            // Charts are flattened out of sheets. They are always gathered because chart-usage
            // relations need them, even when EmitCharts suppresses their file.
            foreach (var sheet in metadata.Sheets)
                allCharts.AddRange(sheet.Charts);

            // Tables whose Fields is null add no fields.
            foreach (var table in metadata.Tables.Where(x => x.Fields != null))
                allFields.AddRange(table.Fields!);
        }

        // Reports run once after the loop, so their counts cover the whole run.
        await ReportDeniedApps(deniedApps, appsToScan.Count);
        await ReportOutOfMemorySkips(memorySkippedApps, deniedApps.Count, appsToScan.Count);
        await ReportDataModelSource();

        // Memory-skipped apps still contribute the tables and fields read for them.
        foreach (var table in memorySkippedApps.SelectMany(MetadataTablesOf))
        {
            // Tables of memory-skipped apps are appended after those of fully scanned apps.
            allTables.Add(table);
            // A null Fields collection contributes an empty set instead of failing.
            allFields.AddRange(table.Fields ?? []);
        }

        // Objects of denied and memory-skipped apps are listed through QRS in one pass.
        await ListDeniedAppObjects(qrs, [.. deniedApps, .. memorySkippedApps],
            allSheets, allMasterMeasures, allMasterDimensions, allBookmarks, ct);

        // Remembered so the app entry can be replaced when writer-app nodes are added.
        var appsFile = result.Count;
        // Every parsed app is emitted, including apps beyond the MaxApps cap and denied apps, not
        // just the ones scanned.
        result.Add(SaveEntity(apps.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.App));
        result.Add(SaveEntity(allSheets.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Sheet));
        // With EmitCharts off, an empty chart file is still written, so the file set keeps the
        // same shape.
        var outChartsList = _settings.EmitCharts ? allCharts : new List<QlikChart>();
        result.Add(SaveEntity(outChartsList.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Chart));
        result.Add(SaveEntity(allTables.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Table));
        result.Add(SaveEntity(allFields.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.TableField));
        result.Add(SaveEntity(allMasterMeasures.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.MasterMeasure));
        result.Add(SaveEntity(allMasterDimensions.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.MasterDimension));
        result.Add(SaveEntity(allVariables.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Variable));
        result.Add(SaveEntity(allBookmarks.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Bookmark));

        // The writer hop is built only from apps that were fully scanned, meaning the apps in
        // scope minus the denied and memory-skipped ones. It stays null when source lineage is
        // off.
        var writers = _settings.EmitSourceLineage
            ? CreateWriterAppHop(rawApps, apps,
                appsToScan.Where(a => !deniedApps.Contains(a) && !memorySkippedApps.Contains(a)).ToList())
            : null;

        if (_settings.EmitSourceLineage)
        {
            // Resident loads are added first, before STORE targets and QVD headers.
            sourceLineage.AddResidentLoads(allResidentLoads);

            // Producer edges: a STORE draws an edge from its app to the file it writes.
            var storeEdges = sourceLineage.AddStoreTargets(allStoreTargets, dataConnections);
            // This log breaks the STOREs down into edges drawn and each reason a STORE was
            // refused.
            _logger.LogInformation("Qlik: {Stores} STOREs gave {Edges} producer edges over {Files} files; refused: " +
                "{Unplaced} ambiguous file name or no file path, {Unresolved} unresolved variable, " +
                "{Mismatch} location mismatch; {Incremental} incremental (the same app reads and writes " +
                "the file, no write edge)",
                allStoreTargets.Count, storeEdges, sourceLineage.ProducedSourceKeys.Count,
                sourceLineage.UnplacedStores, sourceLineage.UnresolvedVariableStores,
                sourceLineage.LocationMismatchStores, sourceLineage.IncrementalStores);

            // QVD headers are read with the ids of every raw app, not just the scanned ones,
            // together with the apps in excluded streams and the reload times taken from the raw
            // QRS rows.
            await ReadQvdHeaderLineage(
                sourceLineage, dataConnections, appsToScan,
                rawApps.Select(a => a["id"]?.ToString()).OfType<string>().ToList(),
                ExcludedStreamAppIds(rawApps),
                AppReloadTimes(rawApps),
                includeText, writers, ct);
        }

        // A refusal code below zero prints as "none". For example, codes {-1: 3, 5: 2} render as
        // "none x3, 5 x2". Unresolved include variables are listed through TopCounts with a limit
        // of 15.
        await SummaryLine(
            $"includes: resolveIncludes={_settings.ResolveIncludes} | " +
            $"{includeTotals.Directives} directives, {includeTotals.EngineCalls} extra Engine calls " +
            $"(cap 20/app), " +
            $"{includeTotals.Spliced} spliced for parsing ({includeTotals.SplicedFromText} of them read as " +
            $"text), {includeTotals.Refused} refused by every route, " +
            $"{includeTotals.Skipped} skipped ({includeTotals.SkippedReasons()}), {includeTotals.Commented} inside a comment" +
            (_includeRefusalCodes.Count == 0 ? ""
                : " | refusal error codes: " +
                  string.Join(", ", _includeRefusalCodes.Select(c => $"{(c.Key < 0 ? "none" : c.Key.ToString())} x{c.Value}"))) +
            (includeText == null ? "" : $" | refused includes read as text through a session app: {appIncludeText.Describe()}") +
            (includeTotals.UnresolvedVariables.Count == 0 ? ""
                : " | unresolved variables in skipped include paths, by name: " +
                  QlikSenseOnPremLineage.TopCounts(includeTotals.UnresolvedVariables, 15)),
            appIncludeText.HasProblems);
        // Flagged as a warning, because lineage from those apps' scripts may be incomplete this
        // run.
        if (appsWithRefusedIncludes > 0)
            await SummaryLine($"includes: {appsWithRefusedIncludes} apps had at least one include the engine refused; their " +
                "scripts were parsed without it, so lineage built from its variables may be missing this run", true);

        // Copy database names onto sources without one before the coverage is counted.
        sourceLineage.CopyDatabaseOntoConnectionless();

        if (_settings.EmitSourceLineage)
        {
            // Coverage is counted only after database names have been copied, so copied names
            // count as named.
            var (databaseSources, named, fromAlias, copiedSame, noDatabase) = sourceLineage.SourceDatabaseCoverage();
            await SummaryLine(
                $"source database: {databaseSources} database sources, {named} with a database " +
                $"name ({fromAlias} from a TNS/DBQ alias or EZConnect service, {copiedSame} copied " +
                $"from a same-named connected table), {noDatabase} without; " +
                $"{sourceLineage.AmbiguousDatabaseCopies} not copied because same-named " +
                $"connected tables disagree, {sourceLineage.SystemMismatchDatabaseCopies} not " +
                $"copied because the source names another system | {sourceLineage.TargetConflicts} sources " +
                "reached again with a different system/host/database " +
                "(kept as first seen) | " +
                $"{sourceLineage.RefusedNonFilePaths} loads refused: a connection string " +
                "or network address where a file path was expected",
                sourceLineage.TargetConflicts > 0 || sourceLineage.RefusedNonFilePaths > 0);
        }

        // The loop always runs, but allScriptFileReads is filled only under EmitSourceLineage, so
        // with lineage off it has nothing to add.
        foreach (var (app, read) in allScriptFileReads) sourceLineage.AddScriptFileRead(app, read, dataConnections);

        // Before the parentless check below, so a file source placed by its folder connection's path
        // keeps that parent.
        var placedByPath = sourceLineage.PlaceFileSourcesByPath(dataConnections);
        if (_settings.EmitSourceLineage)
        {
            await SummaryLine(
                $"script-only file reads: {sourceLineage.ScriptOnlyFileReads} file nodes drawn from a " +
                $"live script's LOAD that no engine lineage reported, {sourceLineage.ScriptOnlyFileReadsSkipped} not drawn " +
                "(connection unknown or not a folder, or the file name is held by another node the " +
                "connection cannot hold)",
                false);
            await SummaryLine(
                $"file source parents: {enrichedFileSources} placed by a script naming their connection, " +
                $"{sourceLineage.ScriptConnectionsNotHoldingPath} script references not taken because the named " +
                $"connection's folder does not hold the file's path, {placedByPath} placed by the folder connection " +
                $"holding their path, {sourceLineage.FileSourcesInExcludedFolder} left unplaced because that folder " +
                "is an excluded connection",
                false);
        }

        // Sources with no connection after every route get one catch-all connection, so they stay in
        // the hierarchy and the lineage graph.
        var parentless = sourceLineage.ParentlessSources();
        // The catch-all connection is added to dataConnections, so it is emitted with the others
        // and every parentless source points at its Id.
        if (parentless.Count > 0)
        {
            var folder = new QlikDataConnection
            {
                Id = UnresolvedSourcesConnectionId,
                Name = "File system (unresolved)",
                ConnectionType = "File system",
                ConnectionString = null
            };
            dataConnections.Add(folder);

            foreach (var source in parentless)
                source.DataConnectionId = folder.Id;

            _logger.LogWarning(
                "Qlik: {Count} sources had no connection after every route was tried and were placed under " +
                "'{Name}' - without a parent they leave the hierarchy and the lineage graph",
                parentless.Count, folder.Name);
        }

        // Built only after the catch-all assignment, so no source table is left without a
        // connection id.
        var sourceTables = sourceLineage.BuildSourceTables();

        // Excluded connections are left out; skipUnusedDataConnections also drops those no source table uses.
        var emittedConnections = EmittedDataConnections(dataConnections, excludedConnectionIds);
        // For example, 30 connections left after exclusion with 12 holding a source table produces
        // "18 of 30 not emitted".
        if (_settings.SkipUnusedDataConnections)
        {
            var configured = emittedConnections.Count;
            emittedConnections = UsedDataConnections(emittedConnections, sourceTables);
            await SummaryLine($"data connections: {configured - emittedConnections.Count} of {configured} not emitted by " +
                "skipUnusedDataConnections (no source table under them)");
        }

        result.Add(SaveEntity(emittedConnections.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.DataConnection));
        result.Add(SaveEntity(sourceTables.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.SourceTable));
        result.Add(SaveEntity(allScriptSections.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.ScriptSection));
        _logger.LogInformation(
            "Captured {Sections} script sections; the script attributed {Tables} tables the lineage payload " +
            "did not name and contributed {Nodes} database sources the data model no longer holds",
            allScriptSections.Count, scriptAttributedTables, scriptSqlSourceNodes);

        // Relations: field-used-in-{chart|sheet}, one edge per (chart|sheet, field) pair.
        var relations = ComputeChartUsageRelations(allCharts, allFields, allTables, _settings.EmitCharts);
        // Captured before master and source edges are appended, so it counts chart or sheet edges
        // only.
        var chartRelations = relations.Count;

        // master item -> field edges, after the chart edges.
        var masterRelations = ComputeMasterItemRelations(allMasterMeasures, allMasterDimensions, allFields);
        // Master item edges are appended after the chart edges; source edges follow them.
        relations.AddRange(masterRelations);
        _logger.LogInformation("Qlik: master items - {Resolved} chart references resolved, {Unresolved} " +
            "naming no master item the scan saw, {Edges} master item -> field edges",
            masterReferencesResolved, masterReferencesUnresolved, masterRelations.Count);

        // Data-source edges ride the same relation file.
        var sourceRelations = sourceLineage.BuildRelations();
        relations.AddRange(sourceRelations);

        // Writer-app nodes are derived from the source relations just built. The method receives
        // writers even when it is null, which happens when lineage is off.
        var (writerNodes, emittedWithWriters) = WriterAppEntities(
            writers, sourceRelations, rawApps, rawStreams, apps, emittedStreams);
        if (writerNodes.Count > 0)
        {
            // Replace the stream and app entries saved above rather than adding second ones.
            result[streamsFile] = SaveEntity(emittedWithWriters.Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.Stream);
            // The app entry becomes the parsed apps followed by the writer nodes.
            result[appsFile] = SaveEntity(apps.Concat(writerNodes).Select(x => x.ToRow()).ToList(), QlikSenseOnPremEntityKey.App);
        }

        // Flagged as a warning only when cycle-closing edges were dropped.
        if (_settings.EmitSourceLineage)
            await SummaryLine($"resident loads: {residentLoads} parsed, {sourceLineage.ResidentTableEdges} " +
                $"table->table edges, {sourceLineage.ResidentCollapsedEdges} inherited through a dropped temp " +
                $"table, {sourceLineage.ResidentLoadsSkipped} into a dropped table or naming an unresolved " +
                $"variable, {sourceLineage.ResidentDepthCapped} collapse walks cut at depth " +
                $"8 | cycles: {sourceLineage.CycleEdgesDropped} " +
                $"closing edges dropped, {sourceLineage.IncrementalStores} incremental STOREs (read+write " +
                "same file) drew no write edge, " +
                $"{sourceLineage.HeaderCycleEdgesDropped} QVD-header edges not drawn because they would close " +
                "a cycle",
                sourceLineage.CycleEdgesDropped > 0);
        // The stream figure is the number of streams added for writers: the difference between the
        // two emitted stream lists.
        if (writers != null)
            await SummaryLine(writers.Summary(sourceLineage.WriterAppCycleEdgesDropped,
                    writerNodes.Count, emittedWithWriters.Count - emittedStreams.Count),
                writers.SummaryIsWarning);
        // Written only when an exclusion is configured; it becomes a warning when any pattern
        // matched no connection.
        if (!exclusion.IsEmpty)
            await SummaryLine(ExcludedConnectionsSummary(exclusion, excludedConnectionIds.Count,
                    rawDc.Count, unmatchedExclusions, sourceLineage), unmatchedExclusions > 0);

        // Each relation tuple becomes a three-element array. The relation file is the last entry
        // added to the result.
        result.Add(SaveEntity(relations.Select(r => (object[])[r.Item1, r.Item2, r.Item3]).ToList(), QlikSenseOnPremEntityKey.Relation));

        _logger.LogInformation(
            "Computed {Chart} field-used-in-{Target}, {Master} master item and {Source} data-source relations over {Tables} source tables " +
            "({Resolved} loads resolved, {Unresolved} unreadable, {Tableless} naming no table, " +
            "{Nameless} nameless nodes refused)",
            chartRelations, _settings.EmitCharts ? "chart" : "sheet", masterRelations.Count, sourceRelations.Count, sourceTables.Count,
            sourceLineage.ResolvedLoads, sourceLineage.UnresolvedLoads,
            sourceLineage.TablelessLoads, sourceLineage.NamelessSourcesDropped);

        // Discovery sees dataConnections including the catch-all connection, when one was added.
        await RunLineageDiscovery(dataConnections);

        await ReportScanSummary(rawApps.Count, apps.Count, appsToScan.Count,
            allSheets, allTables, allFields,
            allMasterMeasures, allMasterDimensions, allVariables, allBookmarks,
            allScriptSections, sourceTables);

        await ReportUpstreamDiscovery(sourceTables,
            allStoreTargets.Select(s => s.Store).ToList(), sourceLineage.ProducedSourceKeys, allTables, dataConnections);

        // The corpus is written only on a run that reached this point, after every file has been
        // built.
        if (_corpus != null)
            await _corpus.WriteAsync(_outPath, _logger);

        _logger.LogInformation("Processing complete");

        return result;
        }
        finally
        {
            // Only a client created by this run is disposed; one supplied through EngineRest is
            // left to its owner.
            ownedEngineRest?.Dispose();
        }
    }
}
