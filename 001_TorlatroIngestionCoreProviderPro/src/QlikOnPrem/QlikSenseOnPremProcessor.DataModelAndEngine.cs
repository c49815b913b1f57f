using System.Net;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    /// <summary>Apps whose data model came from the app metadata endpoint.</summary>
    internal int DataModelFromMetadataApiCount { get; private set; }

    /// <summary>Apps opened with <b>no</b> data - the only open that can be out of memory, and the measure of the change.</summary>
    internal int AppsOpenedWithoutData { get; private set; }

    /// <summary>Apps opened with their data: the legacy path always, and any app the endpoint left out.</summary>
    internal int AppsOpenedWithData { get; private set; }

    /// <summary>Number of times the engine was found short of capacity and the scan waited on it.</summary>
    internal int GuardWaits { get; private set; }

    /// <summary>Set when the engine answers its health check without the two fields the guard reads; the guard then steps aside for the rest of the run.</summary>
    internal bool GuardDisabled { get; private set; }

    /// <summary>
    /// The app's data model, where the metadata endpoint answered for it - possibly zero tables, which is
    /// a real answer ("this app has no model") and not a reason to open the app with its data. Empty for
    /// every app the endpoint left out.
    /// </summary>
    internal IEnumerable<QlikTable> MetadataTablesOf(QlikApp app)
        => app.Id is not null && _metadataTables.TryGetValue(app.Id, out List<QlikTable>? tables)
            ? tables
            : new List<QlikTable>();

    /// <summary>
    /// Reads one app's data model from the app metadata endpoint. <see cref="DataModelRead.FromEngine"/>
    /// means the endpoint gave nothing usable and the engine must read the model the old way.
    /// </summary>
    internal async Task<DataModelRead> ReadDataModelFromMetadataApi(QlikApp app, CancellationToken ct)
    {
        if (!_settings.DataModelFromMetadataApi)
        {
            return DataModelRead.FromEngine;
        }

        // Once set, every remaining app falls back without a request, and each one is still
        // counted under this reason.
        if (_metadataEndpointUnsupported)
        {
            return FallBack(app, "endpoint not served in this connection mode");
        }

        // Created lazily and shared with ReadEngineHealth, so whichever runs first builds the
        // client.
        EngineRest ??= new QlikEngineRestClient(_connectionOptions);
        QlikRestResponse response = await EngineRest.GetAppDataMetadata(app.Id, ct).ConfigureAwait(false);

        switch (response.Status)
        {
            case HttpStatusCode.OK:
                _metadataNotFoundInARow = 0;
                _metadataEndpointAnswered = true;
                // An empty 200 still counts as an answer for the unsupported-endpoint test above.
                // Only the app itself falls back.
                if (!QlikDataModelMetadata.HasMetadata(response.Body))
                {
                    // Answered, but there is nothing to read: the app simply has no data model.
                    return FallBack(app, "no metadata stored for the app (empty answer)");
                }

                // Stored even when the list is empty, so MetadataTablesOf tells "no model" apart
                // from "endpoint left this app out".
                List<QlikTable> tables = QlikDataModelMetadata.MapTables(app.Id, response.Body);
                _metadataTables[app.Id!] = tables;
                DataModelFromMetadataApiCount++;
                return new DataModelRead(tables, null);

            case HttpStatusCode.NotFound:
                _metadataNotFoundInARow++;
                // The endpoint is declared unsupported only when it has never answered 200 in this
                // run and has just answered 404 three times in a row. A single 200 resets the
                // streak and sets _metadataEndpointAnswered, so later 404s only make that one app
                // fall back.
                if (!_metadataEndpointAnswered && _metadataNotFoundInARow >= MetadataEndpointProbeApps)
                {
                    _metadataEndpointUnsupported = true;
                    await SummaryLine($"data model: the app metadata endpoint answered 404 for the first {MetadataEndpointProbeApps} " +
                        "apps and never answered; this connection mode (" + _connectionOptions.AuthMethod.Name + ") does not " +
                        "reach it, so every remaining app is opened WITH its data as before dataModelSource existed",
                        warning: true).ConfigureAwait(false);
                }

                return FallBack(app, "404 not found");

            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.NotImplemented:
                _metadataEndpointUnsupported = true;
                return FallBack(app, $"not supported ({(int)response.Status})");

            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                // 401 and 403 are not counted as fallbacks and the app is not opened with data.
                // The status goes back to the caller, which decides what to report.
                return new DataModelRead(null, response.Status);

            default:
                // Any other status fails the run instead of loading the app's data. The status
                // code is carried on the exception.
                throw new HttpRequestException(
                    $"Qlik: the app metadata endpoint answered {(int)response.Status} for app {app.Id}; failing the run " +
                    $"rather than loading the app's data. Set {nameof(QlikSenseOnPremSettings.DataModelSource)} to " +
                    "'engine' to read the data model the old way.",
                    inner: null,
                    statusCode: response.Status);
        }
    }

    private DataModelRead FallBack(QlikApp app, string reason)
    {
        // The first fallback for a reason starts from 0, so each key holds that reason's count of
        // apps.
        DataModelFallbacks[reason] = DataModelFallbacks.GetValueOrDefault(reason) + 1;
        _logger.LogWarning(
            "Qlik: the data model of app {AppId} ({AppName}) is read the old way - opened with its data - because the metadata endpoint gave none: {Reason}",
            app.Id, app.Name, reason);
        return DataModelRead.FromEngine;
    }

    /// <summary>
    /// The message given when the endpoint refuses with a status that is <b>not</b> the account's own
    /// inability to open the app. Pure, so a test - and a reader of the log - sees exactly what the
    /// operator is told.
    /// </summary>
    internal static string MetadataForbiddenMessage(QlikApp app, HttpStatusCode status)
        => $"Qlik: the app metadata endpoint answered {(int)status} for app {app.Id}, which the engine opens for the " +
            "same account. Not falling back to loading the app's data: grant the scanning account access to the " +
            "endpoint, or set DataModelSource to 'engine' to read every data model the old way.";

    internal void CountOpen(bool withoutData)
    {
        if (withoutData)
        {
            AppsOpenedWithoutData++;
            return;
        }

        AppsOpenedWithData++;
    }

    /// <summary>
    /// Stops the scan when more apps ran out of memory than the estate has agreed to see go. A partial
    /// estate is fine and is the default; removing everything those apps hold is not, and the exception
    /// stops the scan - and with it the diff that would remove that content.
    /// </summary>
    internal async Task CheckOutOfMemorySkips(IReadOnlyCollection<QlikApp> memorySkippedApps, int inScope)
    {
        // A negative setting is treated as 0, which means any out-of-memory skip stops the scan.
        int allowed = Math.Max(_settings.MaxOutOfMemorySkippedApps, 0);
        // Equal to the limit still passes. With allowed 2, a third skipped app stops the scan.
        if (memorySkippedApps.Count <= allowed)
        {
            return;
        }

        string message = $"Qlik: the engine had no memory for {memorySkippedApps.Count} apps (more than {nameof(QlikSenseOnPremSettings.MaxOutOfMemorySkippedApps)}={allowed}) - stopping the scan " +
            $"after {memorySkippedApps.Count} of {inScope} apps and failing the run on purpose, so the next " +
            "diff does not remove what these apps hold. Engine memory is shared with the estate's reloads: schedule the " +
            "scan outside the reload window, or turn on EngineMemoryGuard. Skipped app ids: " +
            string.Join(", ", memorySkippedApps.Select(a => a.Id));
        _logger.LogError(message);

        // Recorded now, while the run still records them: the exception below stops the scan and the diff
        // with it, which is exactly why the run must not succeed.
        await IngestionLogWarning(message).ConfigureAwait(false);
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Reports the apps the engine had no memory for once the pass is over, and fails the run only when
    /// the engine opened none of the apps <i>in scope</i>. Access-denied skips are counted in: without
    /// that, a scanning account with no access at all - the failure with the most important message to
    /// the operator - would keep exiting "based on other technical reasons".
    /// </summary>
    internal async Task ReportOutOfMemorySkips(IReadOnlyCollection<QlikApp> memorySkippedApps, int deniedCount, int inScope)
    {
        if (memorySkippedApps.Count == 0)
        {
            return;
        }

        // Access-denied apps count toward the total, so a run where every app in scope was out of
        // memory or denied fails. For example, with inScope 10, 7 out-of-memory and 3 denied makes
        // 10 >= 10, and the run throws. With 6 and 3 it only writes the summary line.
        if (memorySkippedApps.Count + deniedCount >= inScope)
        {
            string nothing = $"Qlik: the engine opened none of the {inScope} apps in scope ({memorySkippedApps.Count} out " +
                $"of memory, {deniedCount} access denied). Failing the run rather than removing every app's " +
                "contents from the catalogue.";
            _logger.LogError(nothing);
            await IngestionLogWarning(nothing).ConfigureAwait(false);
            throw new InvalidOperationException(nothing);
        }

        // Counts the skipped apps whose model came from the metadata endpoint. The rest were
        // catalogued without tables.
        await SummaryLine(
            $"engine memory: {memorySkippedApps.Count} of {inScope} apps skipped because the engine had no memory " +
            $"(allowed {Math.Max(_settings.MaxOutOfMemorySkippedApps, 0)}) - catalogued from QRS, {memorySkippedApps.Count(a => MetadataTablesOf(a).Any())} with their data model from the metadata " +
            "endpoint; their charts, variables, script sections and lineage are missing this run. Skipped app ids: " +
            string.Join(", ", memorySkippedApps.Select(a => a.Id)),
            warning: true).ConfigureAwait(false);
    }

    /// <summary>
    /// The Summary line that names, for this run, where data models came from and why an app was
    /// nevertheless opened - the detail a shrunken table should be traceable through.
    /// </summary>
    internal async Task ReportDataModelSource()
    {
        string configured = _settings.DataModelFromMetadataApi
            ? "metadataApi"
            : "engine";
        int fallbacks = DataModelFallbacks.Values.Sum();
        string[] text =
        [
            "data model: dataModelSource=",
            configured,
            _settings.DataModelSourceUnrecognised ? " (the configured value is not an option and was ignored)" : string.Empty,
            $" | {DataModelFromMetadataApiCount} apps from the metadata endpoint, {fallbacks} fell back to the engine",
            fallbacks == 0 ? string.Empty : " (" + string.Join(", ", DataModelFallbacks.Select(f => $"{f.Key} x{f.Value}")) + ")",
            $" | apps opened without data {AppsOpenedWithoutData}, with data {AppsOpenedWithData}",
            $" | engineMemoryGuard={_settings.EngineMemoryGuard}",
            _settings.EngineMemoryGuard
                ? $" (minFreeMb={_settings.EngineMinFreeMemoryMb}, maxWaitSeconds={_settings.EngineMemoryGuardMaxWaitSeconds}, " +
                  $"waits {GuardWaits}{(GuardDisabled ? ", switched off: health check unreadable" : string.Empty)})"
                : string.Empty,
            $" | maxOutOfMemorySkippedApps={Math.Max(_settings.MaxOutOfMemorySkippedApps, 0)}"
        ];

        // The line is raised as a warning only when something differs from the configuration: a
        // fallback, an ignored setting or a guard that turned itself off.
        bool surprising = fallbacks > 0 || _settings.DataModelSourceUnrecognised || GuardDisabled;
        await SummaryLine(string.Concat(text), surprising).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits while the engine is already using all of its own memory, so opening the next app does not
    /// add to having nothing. Checked before every app: that is how often the engine's free memory
    /// actually changes - it loads one app at a time, and because the engine is shared with the estate it
    /// can return to comfortable on its own while a wait is in progress.
    /// </summary>
    internal async Task WaitForEngineCapacity(CancellationToken ct)
    {
        if (!_settings.EngineMemoryGuard || GuardDisabled)
        {
            return;
        }

        // Negative settings are clamped to 0. A maxWait of 0 means "fail at once when short"; a
        // minFree of 0 means "check saturated only".
        TimeSpan maxWait = TimeSpan.FromSeconds(Math.Max(_settings.EngineMemoryGuardMaxWaitSeconds, 0));
        int minFree = Math.Max(_settings.EngineMinFreeMemoryMb, 0);
        TimeSpan waited = TimeSpan.Zero;
        int step = 0;

        while (true)
        {
            (bool Saturated, double? FreeMb)? health = await ReadEngineHealth(ct).ConfigureAwait(false);
            if (health is null)
            {
                return; // the health check could not be read; GuardDisabled is now set
            }

            (bool saturated, double? freeMb) = health.Value;
            // A minFree of 0 turns off the free-memory test, leaving only saturated. An unknown
            // free value never counts as short on its own.
            bool short_ = saturated || (minFree > 0 && freeMb is { } free && free < minFree);
            if (!short_)
            {
                // Logged only when at least one wait happened, so a healthy engine leaves no line
                // per app.
                if (step > 0)
                {
                    _logger.LogInformation("Qlik: the engine recovered after {Waited}; opening the next app", waited);
                }

                return;
            }

            string state = $"saturated={saturated.ToString().ToLowerInvariant()}, free memory " +
                $"{(freeMb is { } f ? $"{f:0} MB" : "unknown")} (minimum {minFree} MB)";

            // The limit is checked before sleeping, so the last delay is cut short and the scan
            // fails at the next short reading. With maxWait 0, the first short reading fails the
            // run without any wait.
            if (waited >= maxWait)
            {
                string message = $"Qlik: the engine did not recover within {(int)maxWait.TotalSeconds} s ({state}) - " +
                    "stopping the scan before opening another app and failing the run, so nothing in the catalogue changes. " +
                    $"Run the scan outside the estate's reload window, or raise {nameof(QlikSenseOnPremSettings.EngineMemoryGuardMaxWaitSeconds)}.";
                _logger.LogError(message);

                // The warning is recorded now, while the run still records it: the exception below stops
                // the scan, and the diff with it.
                await IngestionLogWarning(message).ConfigureAwait(false);
                throw new InvalidOperationException(message);
            }

            // Once step passes the end of GuardBackoff, every later wait reuses the last entry.
            TimeSpan delay = GuardBackoff[Math.Min(step, GuardBackoff.Length - 1)];
            if (waited + delay > maxWait)
            {
                // This trims the final delay so the total never passes maxWait. For example,
                // waited 50 s, a 20 s backoff step and maxWait 60 s give a 10 s delay.
                delay = maxWait - waited;
            }

            GuardWaits++;
            _logger.LogWarning("Qlik: engine short of capacity ({State}); waiting {Delay} before the next app", state, delay);
            await GuardDelay(delay, ct).ConfigureAwait(false);
            waited += delay;
            step++;
        }
    }

    /// <summary>
    /// The two fields the guard reads, or <c>null</c> when the health check cannot be read at all.
    /// Caught at this boundary only: an unreadable health check must never fail the scan, it just leaves
    /// the engine unguarded - which is the scan as it was before the guard existed.
    /// </summary>
    private async Task<(bool Saturated, double? FreeMb)?> ReadEngineHealth(CancellationToken ct)
    {
        string? why;
        try
        {
            EngineRest ??= new QlikEngineRestClient(_connectionOptions);
            QlikRestResponse health = await EngineRest.GetHealthcheck(ct).ConfigureAwait(false);

            if (health.Status == HttpStatusCode.OK && health.Body is JObject body)
            {
                bool? saturated = body["saturated"].Val<bool>();
                double? freeMb = body.SelectToken("mem.free").Val<double>();

                // Either field is enough to keep the guard on. A missing saturated reads as false,
                // so only mem.free decides.
                if (saturated is not null || freeMb is not null)
                {
                    return (saturated ?? false, freeMb);
                }

                why = "the answer holds neither saturated nor mem.free";
            }
            else
            {
                why = $"status {(int)health.Status}{(health.Body is null ? ", no JSON body" : string.Empty)}";
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            why = e.GetType().Name;
        }

        // Once set, WaitForEngineCapacity returns at its first check for the rest of the run, so
        // this summary line is written at most once per run.
        GuardDisabled = true;
        await SummaryLine(
            $"engine memory guard: the engine health check could not be read ({why}); the guard is off for " +
            "the rest of this run and apps are opened without waiting",
            warning: true).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// How many apps to examine. Bounds the cost of the pass on a large estate; a sample keeps the
    /// classification stable between runs.
    /// </summary>
    private int DiscoverySampleSize => _settings.DiagnoseSampleSize > 0 ? _settings.DiagnoseSampleSize : DefaultDiscoverySampleSize;

    /// <summary>
    /// Records the shape of one app's <c>GetLineage</c> answer. Runs for every app, authored or not: the
    /// two populations have different lineage and say so differently here.
    /// </summary>
    private void ObserveLineage(string? appId, JArray? lineage, IReadOnlyCollection<QlikTable> tables)
    {
        // Sampling stops after DiscoverySampleSize apps. The default is 25 when the setting is 0
        // or negative.
        if (!_settings.DiagnoseLineageSources || _diagnostics.AppsSampled >= DiscoverySampleSize)
        {
            return;
        }

        try
        {
            // Counted before the parsing below, so an app whose observation throws still uses up
            // one place in the sample.
            _diagnostics.AppsSampled++;

            if (lineage is null || lineage.Count == 0)
            {
                _diagnostics.AppsWithNoLineage++;
            }
            else
            {
                _diagnostics.Entries += lineage.Count;
                _diagnostics.MaxEntriesPerApp = Math.Max(_diagnostics.MaxEntriesPerApp, lineage.Count);

                foreach (JToken entry in lineage)
                {
                    string? raw = entry["qDiscriminator"]?.ToString();
                    string? statement = entry["qStatement"]?.ToString();
                    QlikLineageRef parsed = QlikSenseOnPremLineage.Parse(raw, statement);

                    _diagnostics.Kinds[parsed.Kind.ToString()] = _diagnostics.Kinds.GetValueOrDefault(parsed.Kind.ToString()) + 1;

                    // Only the redacted shape is kept, because the raw discriminator can hold
                    // names and paths.
                    string shape = Shape(raw);
                    _diagnostics.DiscriminatorShapes[shape] = _diagnostics.DiscriminatorShapes.GetValueOrDefault(shape) + 1;

                    if (!string.IsNullOrEmpty(parsed.ConnectionName))
                    {
                        _diagnostics.ReferencedConnections.Add(parsed.ConnectionName.ToLowerInvariant());
                    }

                    if (parsed.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile)
                    {
                        // The file stem is taken from the path, or from the table when the path is
                        // absent.
                        string? stem = QlikSenseOnPremLineage.FileStemKey(parsed.Path ?? parsed.Table);
                        if (stem is not null)
                        {
                            _diagnostics.ParsedFileStems.Add(stem);
                        }
                    }

                    ObserveStatement(statement, parsed);
                }

                // Whether the data model's own tables are visible to lineage at all.
                foreach (QlikTable table in tables.Where(t => !string.IsNullOrEmpty(t.TableName)))
                {
                    _diagnostics.DataModelTables++;
                    if (MatchesParsedSource(table.TableName!, _diagnostics))
                    {
                        _diagnostics.DataModelTablesMatched++;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Logged at debug level and swallowed, so a malformed lineage entry never affects the
            // scan.
            _logger.LogDebug(e, "{Prefix} observation failed for {AppId} - ignored", DiscoveryPrefix, appId);
        }
    }

    private void ObserveStatement(string? statement, QlikLineageRef parsed)
    {
        if (string.IsNullOrWhiteSpace(statement))
        {
            _diagnostics.StatementsAbsent++;
            return;
        }

        _diagnostics.StatementsPresent++;

        string verb = LeadingWord().Match(statement).Value.ToUpperInvariant();
        if (verb.Length > 0)
        {
            _diagnostics.StatementVerbs[verb] = _diagnostics.StatementVerbs.GetValueOrDefault(verb) + 1;
        }

        // A statement with no parsed table still counts toward its verb above, but not toward
        // qualification or table names.
        if (parsed.Table is null)
        {
            _diagnostics.StatementsUnparsed++;
            return;
        }

        // A bare table name forces a fuzzy match between two populations, database-qualified names give
        // an exact one.
        int depth = (parsed.Database is not null ? 1 : 0) + (parsed.Schema is not null ? 1 : 0) + 1;
        _diagnostics.QualificationDepth[depth] = _diagnostics.QualificationDepth.GetValueOrDefault(depth) + 1;

        _diagnostics.ParsedTableNames.Add(parsed.Table.ToLowerInvariant());
    }

    private async Task RunLineageDiscovery(IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (!_settings.DiagnoseLineageSources)
        {
            return;
        }

        await DiscoveryLog("===== BEGIN - DiagnoseLineageSources=true, diagnostic only, nothing ingested is changed =====", false).ConfigureAwait(false);
        await DiscoveryLog("logging only counts, bucket names and redacted character-class skeletons; never connection names, table names, paths or SQL", false).ConfigureAwait(false);

        try
        {
            QlikLineageDiagnostics d = _diagnostics;

            await DiscoveryLog(
                $"[1] sample: apps={d.AppsSampled} (cap {DiscoverySampleSize}) | lineage entries={d.Entries} | " +
                $"apps with NO lineage={d.AppsWithNoLineage} | max entries in one app={d.MaxEntriesPerApp}", true).ConfigureAwait(false);

            // Returning here still runs the finally block, so END and the diagnostic file are
            // always written.
            if (d.Entries == 0)
            {
                await DiscoveryLog(
                    "VERDICT: GetLineage returned NOTHING across the sample - either these apps load no external data, " +
                    "or the Engine method is unavailable to the scanning identity. Source lineage cannot be derived on " +
                    "this estate; nothing else below is meaningful.", true).ConfigureAwait(false);
                return;
            }

            await DiscoveryLog("[2] discriminator kinds - " + Distribution(d.Kinds, d.Entries), true).ConfigureAwait(false);

            await DiscoveryLog($"[3] discriminator shapes (top {DiscoveryMaxShapes}, redacted) - {TopShapes(d)}", true).ConfigureAwait(false);

            await DiscoveryLog(
                $"[4] statements: present={d.StatementsPresent} absent={d.StatementsAbsent} " +
                $"unparsed={d.StatementsUnparsed} | verbs={Distribution(d.StatementVerbs, d.StatementsPresent)} | " +
                $"qualification={QualificationSummary(d)}", true).ConfigureAwait(false);

            // [5] only means something once the scanned data connections are known.
            HashSet<string> connectionNames = dataConnections
                .Where(c => !string.IsNullOrEmpty(c.Name))
                .Select(c => c.Name!.ToLowerInvariant())
                .ToHashSet();

            // Both sides are lower-cased, so connection references match without regard to case.
            int matched = d.ReferencedConnections.Count(c => connectionNames.Contains(c));

            await DiscoveryLog(
                $"[5] connection resolution: distinct refs={d.ReferencedConnections.Count} | " +
                $"matched a scanned data_connection={matched} | unmatched={d.ReferencedConnections.Count - matched} " +
                $"| scanned data_connections={connectionNames.Count}", true).ConfigureAwait(false);

            // [6] the connection strings themselves. Parsed in memory only: this is what finds the server
            // and the database table lineage does not name.
            List<QlikConnectionTarget> targets = dataConnections
                .Select(c => QlikSenseOnPremLineage.ParseConnectionString(c.ConnectionString, c.ConnectionType))
                .ToList();

            int withServer = targets.Count(t => t.Host is not null);
            int withDatabase = targets.Count(t => t.Database is not null);
            // Vendor counts share targets.Count as their denominator, including connection strings
            // whose system was not recognised.
            Dictionary<string, int> vendors = targets
                .Where(t => t.System is not null)
                .GroupBy(t => t.System!)
                .ToDictionary(g => g.Key, g => g.Count());

            await DiscoveryLog(
                $"[6] connection strings: parsed host={withServer}/{targets.Count} database={withDatabase}/{targets.Count} " +
                $"| vendor families={Distribution(vendors, targets.Count)}", true).ConfigureAwait(false);

            // [7] whether the data model's tables can be found by name at all.
            await DiscoveryLog(
                $"[7] data-model join: tables={d.DataModelTables} matched a parsed source name={d.DataModelTablesMatched} " +
                $"({Percent(d.DataModelTablesMatched, d.DataModelTables)})", true).ConfigureAwait(false);

            await DiscoveryLog("VERDICT: " + Verdict(d, matched), true).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Only the exception type and message are logged. The diagnostic pass never fails the
            // scan.
            await DiscoveryLog($"pass aborted unexpectedly ({e.GetType().Name}: {e.Message}) - the scan continues unaffected", true).ConfigureAwait(false);
        }
        finally
        {
            await DiscoveryLog("===== END =====", false).ConfigureAwait(false);
            await WriteDiagnosticFile().ConfigureAwait(false);
        }
    }
}
