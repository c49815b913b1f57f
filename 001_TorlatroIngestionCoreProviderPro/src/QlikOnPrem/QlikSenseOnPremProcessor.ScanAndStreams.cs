using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    // End-of-scan health lines. A run that substitutes or truncates any name
    // is a run worth investigating, so that line is a warning.
    private async Task ReportScanSummary(
        int qrsApps,
        int inScopeApps,
        int openedApps,
        IReadOnlyCollection<QlikSheet> sheets,
        IReadOnlyCollection<QlikTable> tables,
        IReadOnlyCollection<QlikField> fields,
        IReadOnlyCollection<QlikMasterMeasure> measures,
        IReadOnlyCollection<QlikMasterDimension> dimensions,
        IReadOnlyCollection<QlikVariable> variables,
        IReadOnlyCollection<QlikBookmark> bookmarks,
        IReadOnlyCollection<QlikScriptSection> scriptSections,
        IReadOnlyCollection<QlikSourceTable> sourceTables)
    {
        (string type, int substituted, int truncated)[] health =
        {
            NameHealth("sheet", sheets, s => s.Title),
            NameHealth("table", tables, t => t.TableName),
            NameHealth("field", fields, f => f.Name),
            NameHealth("master_measure", measures, m => m.Name),
            NameHealth("master_dimension", dimensions, d => d.Name),
            NameHealth("variable", variables, v => v.VariableName),
            NameHealth("bookmark", bookmarks, b => b.Title),
            NameHealth("script_section", scriptSections, s => s.Name),
            NameHealth("source_table", sourceTables, t => t.Name)
        };
        var substituted = health.Sum(h => h.substituted);
        var truncated = health.Sum(h => h.truncated);

        await SummaryLine(
            $"apps: QRS returned {qrsApps}, in scope {inScopeApps}, opened {openedApps} | " +
            $"publishedOnly={_settings.PublishedOnly} includeStreams={_settings.IncludeStreams.Count} " +
            $"excludeStreams={_settings.ExcludeStreams.Count} applicationIds={_settings.ApplicationIds.Count} " +
            $"maxApps={_settings.MaxApps} appDelayMs={_settings.AppDelayMs} | " +
            $"emitCharts={_settings.EmitCharts} emitVariables={_settings.EmitVariables} " +
            $"emitBookmarks={_settings.EmitBookmarks} rollUpChartLineageToSheet={_settings.RollUpChartLineageToSheet}");

        // Only types with a problem are listed, as type=substituted/truncated, for example
        // "field=2/1".
        var breakdown = string.Join(" ", health.Where(h => h.substituted > 0 || h.truncated > 0)
            .Select(h => $"{h.type}={h.substituted}/{h.truncated}"));
        // Any substituted or truncated name turns this line into a warning.
        await SummaryLine(
            $"names: substituted {substituted}, truncated {truncated} at {DefaultMaxQvdHeaders} chars" +
            (breakdown.Length > 0 ? " | " + breakdown : " | none"),
            warning: substituted + truncated > 0);

        // The sum is taken in long so that many large sections cannot overflow int.
        var scriptChars = scriptSections.Sum(s => (long)s.Text.Length);
        // Max throws on an empty sequence, hence the zero guard.
        var longest = scriptSections.Count == 0 ? 0 : scriptSections.Max(s => s.Text.Length);
        await SummaryLine(
            $"script: {scriptSections.Count} sections, longest {longest} chars, {scriptChars} chars total | " +
            $"emitScriptSections={_settings.EmitScriptSections}");
    }

    private static (string type, int substituted, int truncated) NameHealth<T>(
        string type, IEnumerable<T> items, Func<T, string> name)
    {
        int substituted = 0, truncated = 0;
        foreach (var item in items)
        {
            var raw = name(item);
            // Each name counts once. A missing name counts as substituted and is never also
            // checked for length.
            if (QlikNames.IsMissing(raw)) substituted++;
            else if (QlikNames.IsOverlong(raw)) truncated++;
        }
        return (type, substituted, truncated);
    }

    // One end-of-scan summary line, on purpose even for clean runs, and
    // mirrored to the ingestion log so a run that completes with WARN still
    // says what it warned about.
    private async Task SummaryLine(string line, bool warning = false)
    {
        if (warning)
            _logger.LogWarning("{Prefix} {Line}", "Qlik scan summary:", line);
        else
            _logger.LogInformation("{Prefix} {Line}", "Qlik scan summary:", line);

        // The same text goes to the ingestion log, so the run record carries the detail behind a
        // warning.
        await IngestionLogWrite(warning ? SeverityEnum.Warning : SeverityEnum.Information,
            "Qlik scan summary: " + line);
    }

    internal async Task<AppMetadata?> ScanAppOrSkipDenied(
        QlikApp app,
        Func<Task<AppMetadata>> scanApp,
        ICollection<QlikApp> deniedApps,
        CancellationToken ct,
        ICollection<QlikApp>? memorySkippedApps = null)
    {
        // The catch filters are tried in order, so an out-of-memory failure is reported as a
        // memory skip before the access-denied check sees it. When memorySkippedApps is null,
        // out-of-memory failures are not caught by the first filter. They fall through to the
        // access-denied filter and otherwise propagate to the caller.
        try
        {
            // Account refusal is not retried: the result will not change.
            // Transient engine failures are (see RunWithEngineRetry).
            return await RunWithEngineRetry(app, scanApp, ct);
        }
        catch (Exception ex) when (memorySkippedApps != null && QlikEngineFailure.IsAppOutOfMemory(ex))
        {
            // The engine had no memory to load this app. The app is skipped for
            // the run without ending it: it stays catalogued from QRS, its data
            // model from the metadata endpoint when it was read.
            memorySkippedApps.Add(app);
            _logger.LogWarning(
                "Engine had no memory for app {AppId} ({AppName}) - error {Code} in {Method}; the app is skipped " +
                "this run: catalogued from QRS, its data model from the metadata endpoint when it was read, " +
                "without charts, variables, script sections or lineage.",
                app.Id, app.Name,
                (ex as QlikEngineRequestException)?.Code, (ex as QlikEngineRequestException)?.Method);
            return null;
        }
        catch (Exception ex) when (QlikEngineFailure.IsAppAccessDenied(ex))
        {
            // The account's access excludes this app's data; the integration
            // then catalogues it from QRS metadata alone.
            deniedApps.Add(app);
            _logger.LogWarning(
                "Engine refused to open app {AppId} ({AppName}) for this account (Access denied); it is catalogued " +
                "from QRS without tables, fields or lineage, its sheets, master items and bookmarks listed from " +
                "the repository.",
                app.Id, app.Name);
            return null;
        }
    }

    // Losing some apps is an end-of-scan warning line; losing all of them
    // fails the run: the account cannot read anything but catalogue metadata,
    // and ending successfully would record the whole catalogue as removed.
    internal async Task ReportDeniedApps(
        IReadOnlyCollection<QlikApp> deniedApps,
        int openedCount)
    {
        // No refusals means no summary line at all.
        if (deniedApps.Count == 0) return;

        // With 3 of 3 opened apps refused, the run throws. With 2 of 3 refused, only a warning
        // line is written.
        if (deniedApps.Count >= openedCount)
        {
            var allDenied =
                $"Qlik: the engine refused to open all {openedCount} apps in scope (Access denied) - " +
                "the scanning account cannot read any of them. Failing the run rather than removing every " +
                "app's contents from the catalogue.";
            _logger.LogError(allDenied);
            await IngestionLogWarning(allDenied);
            throw new InvalidOperationException(allDenied);
        }

        await SummaryLine(
            $"engine access: {deniedApps.Count} of {openedCount} apps refused to open for this account " +
            "(Access denied) - catalogued from QRS without tables, fields or lineage; grant the account " +
            "access (section access / security rules) to scan them",
            warning: true);
    }

    // The objects of refused and skipped apps, listed from the app object
    // repository. Best-effort by design: an app whose objects the repository
    // does not list stays without them.
    internal async Task ListDeniedAppObjects(
        QrsRestClient qrs,
        IReadOnlyCollection<QlikApp> deniedApps,
        List<QlikSheet> sheets,
        List<QlikMasterMeasure> measures,
        List<QlikMasterDimension> dimensions,
        List<QlikBookmark> bookmarks,
        CancellationToken ct)
    {
        if (deniedApps.Count == 0) return;

        var listed = 0;
        // Apps without an Id are skipped silently, yet the closing summary still counts them in
        // deniedApps.Count.
        foreach (var app in deniedApps.Where(a => !string.IsNullOrEmpty(a.Id)))
        {
            JArray objects;
            try
            {
                objects = await qrs.GetAppObjects(app.Id!, ct);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(
                    "Qlik: the repository did not list the objects of refused app {AppId} ({Status}); it stays without sheets",
                    app.Id, ex.StatusCode);
                continue;
            }

            // The bookmark setting is passed through so refused apps follow the same bookmark rule
            // as scanned apps.
            var items = AppObjectsFromRepository(app.Id!, objects, _settings.EmitBookmarks);
            sheets.AddRange(items.Sheets);
            measures.AddRange(items.Measures);
            dimensions.AddRange(items.Dimensions);
            bookmarks.AddRange(items.Bookmarks);
            listed += items.Sheets.Count + items.Measures.Count
                + items.Dimensions.Count + items.Bookmarks.Count;
        }

        await SummaryLine(
            $"engine access: {listed} sheets, master items and bookmarks of the {deniedApps.Count} refused or " +
            "skipped apps listed from the repository (names and published state only)");
    }

    // Maps the repository's app object catalogue to sheets, master items and
    // bookmarks. Only the generic header (engineObjectId, name, description,
    // objectType, published, approved, owner) is read here.
    internal static RepositoryAppObjects AppObjectsFromRepository(
        string appId, JArray objects, bool bookmarks = true)
    {
        var sheets = new List<QlikSheet>();
        var measures = new List<QlikMasterMeasure>();
        var dimensions = new List<QlikMasterDimension>();
        var bookmarkItems = new List<QlikBookmark>();

        foreach (JObject o in objects.OfType<JObject>())
        {
            var id = o["engineObjectId"]?.ToString();
            // Objects without an engine object id cannot be keyed and are dropped.
            if (string.IsNullOrEmpty(id)) continue;

            var title = o["name"]?.ToString();
            var description = o["description"]?.ToString();
            var published = SafeJson.Val<bool>(o["published"]) ?? false;
            var approved = SafeJson.Val<bool>(o["approved"]) ?? false;

            // The type match is case-insensitive. Types other than these four are ignored.
            switch (o["objectType"]?.ToString()?.ToLowerInvariant())
            {
                case "sheet":
                    // Unpublished sheets are left out. Measures and dimensions below are kept
                    // whatever their published flag.
                    if (!published) continue;
                    var owner = SafeJson.Obj(o["owner"]);
                    sheets.Add(new QlikSheet
                    {
                        AppId = appId,
                        SheetId = id,
                        Title = title,
                        Description = description,
                        OwnerId = owner?["id"]?.ToString(),
                        Published = published,
                        Approved = approved
                    }.ShowConditionNotRead());
                    break;
                case "bookmark":
                    // Skip when bookmarks are off or the bookmark is unpublished.
                    if (!(published && bookmarks)) continue;
                    bookmarkItems.Add(new QlikBookmark
                    {
                        AppId = appId,
                        BookmarkId = id,
                        Title = title,
                        Description = description,
                        Published = published,
                        Approved = approved
                    });
                    break;
                case "measure":
                    measures.Add(new QlikMasterMeasure
                        { AppId = appId, MeasureId = id, Title = title, Description = description });
                    break;
                case "dimension":
                    dimensions.Add(new QlikMasterDimension
                        { AppId = appId, DimensionId = id, Title = title, Description = description });
                    break;
            }
        }

        return new RepositoryAppObjects(sheets, measures, dimensions, bookmarkItems);
    }

    // One workspace hiccup or stalled session must not cost the whole run.
    // The retry loop is a fresh attempt after a backoff; the final attempt
    // rethrows.
    internal async Task<T> RunWithEngineRetry<T>(QlikApp app, Func<Task<T>> scanApp, CancellationToken ct)
    {
        // A negative retry count is clamped so there is always at least one attempt. For example,
        // EngineRetryCount 2 gives 3 attempts, and EngineRetryDelayMs 500 waits 500 ms and then
        // 1000 ms between them.
        var maxAttempts = Math.Max(_settings.EngineRetryCount, 0) + 1;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                return await scanApp();
            }
            catch (Exception ex) when (attempt < maxAttempts && QlikEngineFailure.IsTransient(ex))
            {
                // Exponential backoff: base delay, then 2x, 4x...
                var delay = TimeSpan.FromMilliseconds(
                    _settings.EngineRetryDelayMs * Math.Pow(2, attempt - 1));
                _logger.LogWarning(ex,
                    "Engine session for app {AppId} ({AppName}) failed on attempt {Attempt}/{MaxAttempts}; " +
                    "re-opening the app in {Delay}.",
                    app.Id, app.Name, attempt, maxAttempts, delay);
                // A zero or negative delay retries at once. Cancellation during the wait surfaces
                // as an exception from Task.Delay and is not retried.
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, ct);
            }
        }

        // Never reached at run time. Every attempt either returns, or throws from the final
        // attempt because the filter is false when attempt equals maxAttempts, so the exception
        // leaves the loop. The throw only satisfies the compiler's definite-return check.
        throw new InvalidOperationException("unreachable: the final attempt rethrows");
    }

    // Script attribution: joins tables back to the source table the script
    // loads into them, so the crosswalk can link tables and fields to warehouse
    // columns. Only fills what the QVD headers did not already supply, and
    // returns the number of tables that gained a connector.
    internal static int AttributeTablesFromScript(AppMetadata metadata, QlikSourceLineageBuilder sourceLineage)
    {
        if (metadata.ScriptTableSources.Count == 0) return 0;
        var attributed = 0;

        foreach (var table in metadata.Tables)
        {
            if (string.IsNullOrEmpty(table.TableName)) continue;
            if (!metadata.ScriptTableSources.TryGetValue(table.TableName, out var src)) continue;

            // This is captured before the fills below, so only tables that gain a connector here
            // are counted.
            var wasUnattributed = string.IsNullOrEmpty(table.ConnectorName);
            // The ??= operators keep any value the QVD headers already set, and fill only the gaps
            // from the script.
            table.ConnectorName ??= src.ConnectionName;
            table.DatabaseName ??= src.Database;
            table.SourceSchema ??= src.Schema;
            // The key is built from the table's possibly header-supplied database and schema, not
            // necessarily from src.
            table.SourceCrosswalkKey ??= QlikSenseOnPremLineage.CrosswalkKey(
                table.DatabaseName, table.SourceSchema, src.SourceTable);
            // Field keys are written only when the table has a table-level key. Existing field
            // keys are kept.
            if (table.Fields != null && table.SourceCrosswalkKey != null)
                foreach (var field in table.Fields.Where(f => !string.IsNullOrEmpty(f.Name)))
                    field.SourceCrosswalkKey ??= QlikSenseOnPremLineage.ColumnCrosswalkKey(
                        table.DatabaseName, table.SourceSchema, src.SourceTable, field.Name);

            if (wasUnattributed && !string.IsNullOrEmpty(table.ConnectorName))
            {
                attributed++;
                // The link uses the script's connection name, which can differ from a connector
                // name the headers already set.
                sourceLineage.TryLinkTableToSource(table.UniqueId, src.ConnectionName, src.SourceTable);
            }
        }
        return attributed;
    }

    internal List<QlikStream> ParseStreams(JArray raw)
    {
        var include = _settings.IncludeStreams.ToHashSet();
        var exclude = _settings.ExcludeStreams.ToHashSet();

        return raw.Select(s =>
        {
            var name = s["name"]?.ToString() ?? "";
            // An empty include list admits every stream. A stream in both lists is excluded. Names
            // are compared case-sensitively, and a missing name is treated as the empty string.
            if (include.Count > 0 && !include.Contains(name)) return null;
            if (exclude.Contains(name)) return null;
            return StreamFromQrs(s);
        }).Where(x => x != null).Cast<QlikStream>().ToList();
    }

    // One QRS `stream` JObject as a QlikStream, dates read tolerantly for
    // rows that omit them.
    internal static QlikStream StreamFromQrs(JToken s)
    {
        var owner = SafeJson.Obj(s["owner"]);
        return new QlikStream
        {
            Id = s["id"]!.ToString(),
            Name = s["name"]?.ToString() ?? "",
            OwnerId = owner?["id"]?.ToString(),
            OwnerName = owner?["name"]?.ToString(),
            CreatedDate = SafeJson.Val<DateTime>(s["createdDate"]) ?? DateTime.MinValue,
            ModifiedDate = SafeJson.Val<DateTime>(s["modifiedDate"]) ?? DateTime.MinValue
        };
    }

    // Personal, preview and publish-pending apps carry a null stream in QRS.
    // Give those apps a stream object so every app has a folder to land in.
    internal static List<QlikStream> WithUnpublishedAppsStream(
        IReadOnlyCollection<QlikStream> streams,
        IReadOnlyCollection<QlikApp> apps)
    {
        var withStream = streams.ToList();
        // Only when at least one app actually needs it, so the stream does not
        // appear as an empty folder in sites where every app is published.
        if (apps.Any(a => string.IsNullOrEmpty(a.StreamId))
            && withStream.All(s => !string.Equals(s.Id, "core_qlik_sense_enterprise:unpublished_apps", StringComparison.Ordinal)))
        {
            withStream.Add(QlikStream.UnpublishedApps());
        }
        return withStream;
    }
}
