using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
// ReSharper disable IdentifierTypo

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    /// <summary>
    /// Zero total yields "n/a" instead of dividing by zero; 1 of 3 prints "33.3%", 1 of 2 prints
    /// "50%".
    /// </summary>
    private static string Percent(int part, int total) =>
        total == 0 ? "n/a" : $"{100d * part / total:0.#}%";

    // Every line goes to the console and to the diagnostic report; the summary
    // and the verdict go to the ingestion log as well.
    private async Task DiscoveryLog(string line, bool toIngestionLog = true)
    {
        // Lines are concatenated, not templated, so the logger sees each line as a distinct
        // message.
        _logger.LogInformation(DiscoveryPrefix + " " + line);
        _diagnosticReport.Add(line);

        if (toIngestionLog)
        {
            await IngestionLogInfo(DiscoveryPrefix + " " + line);
        }
    }

    private async Task WriteDiagnosticFile()
    {
        try
        {
            var path = Path.Combine(_outPath, DiagnosticFileName);
            // Overwrites any earlier file at this path with the whole collected report.
            await File.WriteAllLinesAsync(path, _diagnosticReport);
            _logger.LogInformation("{Prefix} report written to {Path}", DiscoveryPrefix, path);
        }
        catch (Exception ex)
        {
            // A failed write only warns, so the scan carries on with the report kept in the
            // console output.
            _logger.LogWarning(
                "{Prefix} could not write {File} ({Type}: {Message}) - the console log above still has the full block",
                DiscoveryPrefix,
                DiagnosticFileName,
                ex.GetType().Name,
                ex.Message);
        }
    }

    private Task IngestionLogInfo(string message) =>
        IngestionLogWrite(SeverityEnum.Information, message);

    private Task IngestionLogWarning(string message) =>
        IngestionLogWrite(SeverityEnum.Warning, message);

    private async Task IngestionLogWrite(SeverityEnum severity, string message)
    {
        try
        {
            // Failures here are swallowed and logged locally, so a broken ingestion log never
            // stops the scan.
            await _ingestionLogger.Log(severity, IngestionLog.Info(message, "Qlik Sense Enterprise"));
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Qlik: could not write to the ingestion log ({ex.GetType().Name}: {ex.Message}) - scan continues");
        }
    }

    private async Task ReportUpstreamDiscovery(
        IReadOnlyCollection<QlikSourceTable> sourceTables,
        IReadOnlyCollection<QlikScriptStoreTarget> storeTargets,
        IReadOnlySet<string> producedSourceKeys,
        IReadOnlyCollection<QlikTable> tables,
        IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        // What the scanned estate WRITES versus what it READS, and how much of what
        // it reads this scan can account for from the same estate.
        var writtenFiles = storeTargets
            .Select(t => QlikSenseOnPremLineage.FileStemKey(t.Path))
            .Where(x => x != null)
            .ToHashSet()!;

        // Sources no scanned app references are left out, so the counts describe only what the
        // scanned apps actually read.
        var files = sourceTables
            .Where(s => s.SourceKind is "FilePath" or "LibFile")
            .Where(s => s.ReferencingAppCount > 0)
            .ToList();

        var fileCount = files.Count;

        // A file source without a key can never be matched, so it always falls into the
        // outside-the-scan count and into the unresolved names.
        var producedHere = files.Count(s => s.Key != null && producedSourceKeys.Contains(s.Key));
        // Database sources are counted without the app-reference filter used for files.
        var databaseCount = sourceTables.Count(s => s.SourceKind == "LibConnection");

        // Grouped by name: one source is N data_source rows because it is N columns.
        var unresolved = files
            .Where(s => s.Key == null || !producedSourceKeys.Contains(s.Key))
            .Select(s => s.Name ?? s.Key ?? "")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        // The summary is a warning only when some file source comes from outside the scan.
        await SummaryLine(
            $"upstream: {fileCount} file sources read, {producedHere} produced by an app in this scan, " +
            $"{fileCount - producedHere} produced by an app OUTSIDE it (this scan writes {writtenFiles.Count} files) " +
            $"| {databaseCount} database sources, whose upstream is the database scanner",
            warning: fileCount - producedHere > 0);

        // The names go to the log as well - the summary line counts them, and a
        // count nobody can copy is not actionable.
        if (unresolved.Count > 0)
        {
            _logger.LogWarning(
                "{Prefix} sources whose producing app is not in this scan - add the app that " +
                "STOREs each of these to get its upstream lineage: {Names}",
                DiscoveryPrefix,
                Listed(unresolved));
        }

        // A connection counts as used when a scanned table loads through it.
        var used = tables.Select(t => t.ConnectorName)
            .Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only connections whose connection string names a database system.
        var database = dataConnections
            .Select(c => (c, target: QlikSenseOnPremLineage.ParseConnectionString(c.ConnectionString, c.ConnectionType)))
            .Where(x => x.target.System != null)
            .ToList();

        // A connection without a name is looked up as "", which the used set never holds because
        // blank connector names are filtered out, so it is always reported unused.
        var unused = database.Where(x => !used.Contains(x.c.Name ?? "")).ToList();

        // System is known to be non-null here because the database list keeps only parsed targets
        // with a system.
        var byVendor = unused.GroupBy(x => x.target.System!).ToDictionary(g => g.Key, g => g.Count());

        var (parented, synthic) = CountSourceParents(sourceTables);

        // A warning only when at least one source lacks a real connection.
        await SummaryLine(
            $"source parents: {parented}/{sourceTables.Count} sources have a real connection " +
            $"({synthic} adopted by the synthetic one) - a source without a parent " +
            "is absent from the default hierarchy and from the lineage graph",
            warning: parented < sourceTables.Count);

        await SummaryLine(
            $"connections: {dataConnections.Count} in the estate, {database.Count} to a database, " +
            $"{used.Count} used by the scanned apps | unused by vendor: {Distribution(byVendor, database.Count)}",
            warning: false);

        // One remark per vendor: which connections the scanned apps do not use.
        foreach (var vendor in byVendor.Keys.OrderBy(x => x, StringComparer.Ordinal))
        {
            // Connection names are sorted with ordinal comparison, so upper-case names sort before
            // lower-case ones.
            var names = unused.Where(x => x.target.System == vendor)
                .Select(x => x.c.Name).OrderBy(x => x, StringComparer.Ordinal).ToList();

            _logger.LogInformation(
                "{Prefix} {Vendor} connections no scanned app uses - the apps loading through these are " +
                "where {Vendor} lineage comes from: {Names}",
                DiscoveryPrefix,
                vendor,
                vendor,
                Listed(names));
        }
    }

    /// Pure, so a test can prove the split between sources with a real connection
    /// and sources adopted by the synthetic one.
    internal static (int Parented, int Unresolved) CountSourceParents(IReadOnlyCollection<QlikSourceTable> sourceTables)
    {
        var synthic = sourceTables.Count(s =>
            string.Equals(s.DataConnectionId, UnresolvedSourcesConnectionId, StringComparison.Ordinal));

        // A source counts as parented when it has any connection id other than the synthetic one;
        // an empty or null id counts in neither number, so the two may sum to less than the total.
        return (sourceTables.Count(s => !string.IsNullOrEmpty(s.DataConnectionId)) - synthic, synthic);
    }

    /// A source matches when its lower-cased name was parsed, or failing that, when
    /// its file stem was.
    internal static bool MatchesParsedSource(string tableName, QlikLineageDiagnostics diagnostics)
    {
        // Parsed table names are held lower-cased, so the lookup lowers the name first.
        if (diagnostics.ParsedTableNames.Contains(tableName.ToLowerInvariant()))
        {
            return true;
        }

        var stem = QlikSenseOnPremLineage.FileStemKey(tableName);
        return stem != null && diagnostics.ParsedFileStems.Contains(stem);
    }

    /// <summary>
    /// Shows at most 25 names; 30 names give the first 25 then ", … (+5 more)".
    /// </summary>
    private static string Listed(IReadOnlyCollection<string> names) =>
        string.Join(", ", names.Take(UpstreamNamesLogged)) + (names.Count > UpstreamNamesLogged ? $", … (+{names.Count - UpstreamNamesLogged} more)" : "");

    private static string Verdict(QlikLineageDiagnostics d, int matchedConnections)
    {
        // Only these three kinds count as external; every other kind, Unknown included, does not.
        var external = d.Kinds.Where(k => k.Key is "LibConnection" or "LibFile" or "FilePath").Sum(k => k.Value);

        var parts = new List<string>
        {
            Percent(external, d.Entries) + " of loads name an external source",
            Percent(d.StatementsPresent - d.StatementsUnparsed, d.Entries) + " resolve to a table name",
            d.ReferencedConnections.Count == 0
                ? "no load named a connection at all - this estate loads from paths, not LIB connections"
                : matchedConnections > 0
                    ? "connection names DO resolve against scanned data_connections"
                    : "NO connection name matched a scanned data_connection - check the name casing/format"
        };

        // Loads that fell in no bucket are reported so their shapes can be sent back.
        if (d.Kinds.TryGetValue("Unknown", out var unknown) && unknown > 0)
        {
            parts.Add(Percent(unknown, d.Entries) +
                      " fell in NO bucket - send shapes in [3] back to development");
        }

        return string.Join(" | ", parts);
    }

    // "0123456789" -> "9{10}", "lineage.tbLineage" -> "a{7}.a{2}Aa{6}". Letters and
    // digits collapse into runs, punctuation stays as it is.
    internal static string Shape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "(empty)";
        }

        var trimmed = value.Trim();
        var prefix = "";

        // Case-insensitive on purpose: `LIB://` and `lib://` map to the same shape.
        if (trimmed.StartsWith("LIB://", StringComparison.OrdinalIgnoreCase))
        {
            prefix = "lib://";
            trimmed = trimmed[6..];
        }

        var sb = new StringBuilder(prefix);
        var i = 0;

        // The cap is checked before each run, so a long run can push the shape past
        // DiscoveryMaxShapeLength; the ellipsis below marks input left unread.
        while (i < trimmed.Length && sb.Length < DiscoveryMaxShapeLength)
        {
            var c = trimmed[i];
            var kind = Classify(c);

            if (kind == null)
            {
                sb.Append(c);
                i++;
                continue;
            }

            var run = 0;
            // A run ends at the first character of another kind; punctuation has kind null and
            // never joins a run, so "--" stays as "--".
            while (i + run < trimmed.Length && Classify(trimmed[i + run]) == kind)
            {
                run++;
            }

            sb.Append(kind);

            // A single character keeps its bare kind: "a1" becomes "a9", not "a{1}9{1}".
            if (run > 1)
            {
                sb.Append('{').Append(run).Append('}');
            }

            i += run;
        }

        if (i < trimmed.Length)
        {
            sb.Append('…');
        }

        return sb.ToString();
    }

    private static string? Classify(char c)
    {
        if (char.IsDigit(c))
        {
            return "9";
        }

        if (char.IsUpper(c))
        {
            return "A";
        }

        if (char.IsLower(c))
        {
            return "a";
        }

        return null; // punctuation is kept literally
    }

    /// "Txt=9 SQL=9 Obdc=4" as "Txt=9(56.3%) SQL=9(56.3%) Obdc=4(25%)" - the
    /// percentage is the whole point of the line, so it is printed, not derived.
    private static string Distribution<T>(IReadOnlyDictionary<T, int> counts, int total) =>
        counts.Count == 0
            ? "(none)"
            : string.Join(" ", counts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}={kv.Value}({Percent(kv.Value, total)})"));

    /// The distinct shapes that fell through nothing, most occurring first.
    private static string TopShapes(QlikLineageDiagnostics d)
    {
        // Keeps the eight most frequent shapes; ties keep no defined order beyond that of the
        // dictionary.
        var top = d.DiscriminatorShapes.OrderByDescending(kv => kv.Value).Take(DiscoveryMaxShapes).ToList();
        var listed = string.Join("; ", top.Select(kv => $"\"{kv.Key}\" x{kv.Value}"));
        var hidden = d.DiscriminatorShapes.Count - top.Count;

        return hidden > 0 ? $"{listed}; (+{hidden} more distinct shapes)" : listed;
    }

    /// How many resolved table names had how many qualifying parts.
    private static string QualificationSummary(QlikLineageDiagnostics d)
    {
        if (d.QualificationDepth.Count == 0)
        {
            return "(no table resolved)";
        }

        // Sorted by depth so "1part=… 2part=… 3part=…" read in ascending order.
        return string.Join(" ", d.QualificationDepth.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}part={kv.Value}"));
    }

    [GeneratedRegex(@"^\s*[A-Za-z]+", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingWord();

    internal sealed partial record RepositoryAppObjects(
        List<QlikSheet> Sheets, List<QlikMasterMeasure> Measures, List<QlikMasterDimension> Dimensions,
        List<QlikBookmark> Bookmarks);

    internal static readonly TimeSpan[] GuardBackoff =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120)
    ];
}
