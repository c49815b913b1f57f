/*
 * Writes the BigQuery lineage (dependency) output for a full or a diff scan, after merging in
 * table-level edges derived from Dataform models. For a diff scan, it can keep edges from the
 * previous snapshot for the part of the graph the lineage lookup left unconfirmed this time. Each
 * scan that keeps something records a generation count in a sidecar file next to its output, and
 * once that count reaches MaxCarryGenerations, carrying over stops. A similar dataset-keyed
 * carry-over exists for Dataform rows, and GetDataform fetches the Dataform actions and reports
 * their outcome to both logs. Each writer is closed before its paths are posted to the progress
 * channel.
 */
using System.Collections;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>Lineage edges to add from Dataform models, and what counting them says to the ingestion log.</summary>
    private async Task EmitLineageFull(GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries, FullTypeFileManager fileManager, OutputWriterOptions options, LineageKeys keys, IReadOnlyList<object[]> dataformRows)
    {
        // A null lineage result ends the method before any file is written or any result is
        // posted.
        var lineage = await GetLineage(provider, queries, keys);
        if (lineage == null) { return; }

        var (dependencyQuery, rows, unconfirmed) = lineage.Value;
        // Dataform edges are merged before any writing, so the file contains both sources with
        // duplicate (from, to) pairs removed.
        rows = await AddDataformEdges(rows, dataformRows, keys);

        var info = FileInfoOf(fileManager, dependencyQuery);
        var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(info, options);

        foreach (var row in rows)
        {
            await fileWriter.Write(row);
        }

        // The writer is closed before the result is posted, so info.OutputPaths is read only after
        // writing has ended.
        await fileWriter.Close();
        LogLineageDone(dependencyQuery, rows.Count);

        // A full scan never keeps earlier edges: unconfirmed parts simply drop out, and the only
        // trace is this warning.
        if (!unconfirmed.IsEmpty)
        {
            await WarnNotCarriedOver("Lineage: this is a full ingestion, so the edges of the table(s)/view(s) the Data Lineage API could not answer for this time are removed until the next complete scan.");
        }

        // Every output path is reported with IngestionDataType.Full; _progressWriter must already
        // be set when this runs.
        await _progressWriter!.Channel.Writer.WriteAsync(new QueryResult(dependencyQuery.MessageType, info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(), QueryStatistics.Empty));
    }

    private async Task EmitLineageDiff(GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options, LineageKeys keys, IReadOnlyList<object[]> dataformRows)
    {
        var lineage = await GetLineage(provider, queries, keys);
        if (lineage == null) { return; }

        var (dependencyQuery, rows, unconfirmed) = lineage.Value;
        rows = await AddDataformEdges(rows, dataformRows, keys);

        var fileInfo = FileInfoOf(diffTypeFileManager, dependencyQuery);
        // Set only when previous edges were actually kept, and it is the only thing that advances
        // the sidecar generation.
        var carried = false;

        // Because of short-circuiting, CarryOverAllowed, and its warning when refused, is reached
        // only when part of the scope is unconfirmed.
        if (!unconfirmed.IsEmpty && await CarryOverAllowed(fileInfo, "Lineage", "edge(s)"))
        {
            // A snapshot that cannot be read comes back as an empty list, so kept becomes 0 and
            // nothing is carried.
            var previous = await ReadPreviousSnapshot(fileInfo.LastOutputPath, dependencyQuery);
            var (merged, kept) = CarryOverLineage(rows, previous, unconfirmed, keys.ScannedKeys());
            rows = merged;
            // A carry-over that was allowed but found nothing to keep leaves carried false, so the
            // generation chain is not extended.
            carried = kept > 0;

            if (kept > 0)
            {
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error($"Lineage: kept {kept} edge(s) from the previous scan for the table(s)/view(s) the Data "
                    + "Lineage API could not answer for this time (a transient failure, see above), instead of removing them. They are re-checked on the next scan.", "Google BigQuery"));
            }
        }

        var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, options);

        foreach (var row in rows)
        {
            await fileWriter.Write(row);
        }

        await fileWriter.Close();
        LogLineageDone(dependencyQuery, rows.Count);
        // Runs after Close, so the sidecar is written next to an output that is already complete.
        RecordCarryGeneration(fileInfo, carried);

        // The diff writer's added and deleted files are reported together in one result, each
        // tagged with its own data type.
        var added = fileInfo.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
        var deleted = fileInfo.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

        await _progressWriter!.Channel.Writer.WriteAsync(new QueryResult(dependencyQuery.MessageType, added.Concat(deleted).ToList(), QueryStatistics.Empty));
    }

    private async Task<List<object[]>> AddDataformEdges(List<object[]> rows, IReadOnlyList<object[]> dataformRows, LineageKeys keys)
    {
        // With no Dataform rows, the lineage rows are returned unchanged and no Dataform entry is
        // logged.
        if (dataformRows == null || dataformRows.Count == 0) { return rows; }

        var edges = GoogleBigQueryProvider.DataformDependencyEdges(dataformRows, keys.FqnToObjectKey);
        // edges.Rows supplies the candidate edges, and the counts carried on edges are only used
        // to build the log message.
        var (merged, added) = MergeEdges(rows, edges.Rows);

        await LogIngestion(SeverityEnum.Information, IngestionLog.Info(DescribeDataformEdges(edges, added), "Google BigQuery"));
        return merged;
    }

    /// <summary>
    /// Returns a new list, so the caller's list is not modified, and existing rows always come
    /// first. Only incoming edges are deduplicated, on their first two elements. For example, rows
    /// {(a,b)} merged with edges {(a,b),(b,c),(b,c)} gives {(a,b),(b,c)} with Added = 1.
    /// </summary>
    internal static (List<object[]> Rows, int Added) MergeEdges(List<object[]> rows, IEnumerable<object[]> edges)
    {
        var known = new HashSet<(string, string)>(rows.Select(r => ((r[0] as string)!, r[1] as string)));
        var result = new List<object[]>(rows);
        var added = 0;

        foreach (var edge in edges)
        {
            if (!known.Add(((edge[0] as string)!, edge[1] as string))) { continue; }

            result.Add(edge);
            added++;
        }

        return (result, added);
    }

    internal static string DescribeDataformEdges(GoogleBigQueryDataformEdges edges, int added)
    {
        // For example, 10 edges from 4 models with 3 new produces "Dataform: 10 table-level
        // lineage edge(s) from the dependencies 4 model(s) declare, 3 of them not already found by
        // the Data Lineage API."
        var message = $"Dataform: {edges.Rows.Count} table-level lineage edge(s) from the dependencies {edges.Models} model(s) "
                    + $"declare, {added} of them not already found by the Data Lineage API.";

        if (edges.SecondTargets > 0)
        {
            message += $" {edges.SecondTargets} of them lead from a model's target to another table its operations write from it.";
        }

        // The "Not drawn" sentence appears when either unscanned count is positive, but its
        // parenthetical about targets appears only when UnscannedTargets is positive.
        if (edges.UnscannedTargets > 0 || edges.UnscannedDependencies > 0)
        {
            message += $" Not drawn: {edges.UnscannedDependencies} of {edges.Dependencies} declared dependency(ies), because "
                     + "the dependency or the model's target is not a table/view this data source scans"
                     + (edges.UnscannedTargets > 0 ? $" ({edges.UnscannedTargets} model target(s) are not scanned)." : ".");
        }

        return message;
    }

    private async Task WarnNotCarriedOver(string warning)
    {
        // The same text goes to the process logger and to the ingestion log, where it is written
        // as an Error entry with Warning severity.
        _logger.LogWarning("{Warning}", warning);
        await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(warning, "Google BigQuery"));
    }

    /// <summary>Normalised objects of a previously written snapshot (json or json-lite), or an empty list if there is none.</summary>
    internal static List<object[]> ReadSnapshot(string path)
    {
        var rows = new List<object[]>();
        // A missing path or a file that does not exist reads as an empty snapshot, not as an
        // error.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return rows; }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file whose extension maps to CompressionType.Zip is read through a GZipStream, and any
        // other file is read as plain UTF-8.
        using var reader = CompressionType.FromExtension(Path.GetExtension(path)) == CompressionType.Zip
            ? new StreamReader(new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress), System.Text.Encoding.UTF8)
            : new StreamReader(stream, System.Text.Encoding.UTF8);

        string? line;
        // Each row is expected to sit on its own line. For example, the line ,["a","b"] becomes
        // ["a","b"] after the leading comma is stripped, and loads as {"a","b"}.
        while ((line = reader.ReadLine()) is not null)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(',')) { trimmed = trimmed[1..].TrimStart(); }

            // Anything that is not a row (the json envelope, separators, blank lines) is skipped.
            if (trimmed.Length < 2 || trimmed[0] != '[' || trimmed == "[" || trimmed == "[]") { continue; }

            // DateParseHandling.None keeps date-like strings as plain strings, so a carried row
            // holds the same text it was written with.
            using var row = new JsonTextReader(new StringReader(trimmed)) { DateParseHandling = DateParseHandling.None };
            var array = JArray.Load(row);
            // A JValue is handed over as its primitive value, any other token as its text.
            rows.Add(array.Select(token => token is JValue v ? v.Value : token.ToString()).ToArray());
        }

        return rows;
    }

    private async Task<List<object[]>> ReadPreviousSnapshot(string path, QueryRequest query)
    {
        try
        {
            // Only IO, access, JSON and invalid-data exceptions are caught here; any other
            // exception propagates to the caller.
            return ReadSnapshot(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _logger.LogWarning(ex, "Data source {DataSource}: the previous {MessageType} snapshot could not be read, so nothing is carried over", query.Identifier, query.MessageType);
            await LogIngestion(SeverityEnum.Warning, IngestionLog.Error($"{query.MessageType}: the previous scan's output could not be read ({ex.Message}), so what this scan could not re-read is removed instead of being kept; the next complete scan restores it.", "Google BigQuery"));
            // The empty list makes the caller carry nothing, so unconfirmed objects are dropped
            // for this scan.
            return new List<object[]>();
        }
    }

    /// <summary>
    /// The number of scans in a row that kept something from an earlier one, as recorded beside the previous output
    /// (0 when nothing is recorded). Three in a row stop carrying over.
    /// </summary>
    internal static int ReadCarryGeneration(string? previousOutputPath)
    {
        if (string.IsNullOrEmpty(previousOutputPath)) { return 0; }

        try
        {
            var sidecar = previousOutputPath + CarryGenerationSuffix;
            // NumberStyles.None accepts digits only, after Trim. A file holding "2" reads as 2,
            // while text such as "-1" or "x" reads as 0.
            return File.Exists(sidecar) && int.TryParse(File.ReadAllText(sidecar).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var generation) ? generation : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A sidecar that cannot be read counts as generation 0, which allows carrying over
            // again.
            return 0;
        }
    }

    private void RecordCarryGeneration(HashFileInfo info, bool carried)
    {
        // A clean scan needs no record, because 0 is what a missing sidecar already reads as.
        if (!carried) { return; }

        try
        {
            var sidecar = info.OutputPath + CarryGenerationSuffix;
            // The count comes from the previous output's sidecar and is written beside the new
            // output. For example, a previous sidecar of 1 produces 2 here.
            var generation = ReadCarryGeneration(info.LastOutputPath) + 1;
            File.WriteAllText(sidecar, generation.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write only logs, and the next scan then reads 0 because no sidecar exists.
            _logger.LogWarning(ex, "Could not record the carry-over generation of {Output}", info.OutputPath);
        }
    }

    private async Task<bool> CarryOverAllowed(HashFileInfo info, string what, string unit)
    {
        var generation = ReadCarryGeneration(info.LastOutputPath);
        // Scans whose previous generation is 0 through MaxCarryGenerations − 1 may carry. With a
        // limit of 3, a fourth scan in a row is refused.
        if (generation < MaxCarryGenerations) { return true; }

        await WarnNotCarriedOver($"{what}: the last {generation} scans in a row each kept {unit} from an earlier scan because of a "
                + "transient failure, and this scan failed again. They are no longer kept: this scan removes what it could not re-read, and the next scan that reads it adds it back. A failure that repeats on every scan is not transient; see the warnings above.");
        return false;
    }

    internal static (List<object[]> Rows, int Carried) CarryOverLineage(List<object[]> rows, IEnumerable<object[]> previous, GoogleBigQueryLineageScope unconfirmed, IReadOnlySet<string> scannedKeys)
    {
        // With nothing unconfirmed there is nothing to keep, so the current rows are returned as
        // they are.
        if (unconfirmed.IsEmpty) { return (rows, 0); }

        var known = new HashSet<(string, string)>(rows.Select(r => ((r[0] as string)!, r[1] as string)));
        var result = new List<object[]>(rows);
        var carried = 0;

        foreach (var edge in previous)
        {
            // Previous rows that are too short, or whose endpoints are not strings, are skipped.
            if (edge.Length < 2 || edge[0] is not string from || edge[1] is not string to) { continue; }

            // Both endpoints must be things this scan scans, and the edge must be in the uncertain scope.
            if (!scannedKeys.Contains(from) || !scannedKeys.Contains(to)) { continue; }
            if (!EdgeInScope(from, to, unconfirmed)) { continue; }

            // Edges this scan already found win, and a previous edge that appears twice is kept
            // only once.
            if (!known.Add((from, to))) { continue; }

            // A carried edge is rebuilt from its two endpoints only, so any further columns of the
            // previous row are dropped.
            result.Add(new[] { (object)from, to });
            carried++;
        }

        return (result, carried);
    }

    private static bool EdgeInScope(string from, string to, GoogleBigQueryLineageScope scope)
    {
        // When the whole scope is unconfirmed, every edge between scanned keys qualifies.
        if (scope.All) { return true; }

        if (scope.TablePrefixes.Contains(TablePrefixOf(from)) || scope.TablePrefixes.Contains(TablePrefixOf(to))) { return true; }

        // The project test applies only when at least one endpoint is a column key, and a match on
        // either endpoint's project is enough.
        return (IsColumnObjectKey(from) || IsColumnObjectKey(to)) && (scope.ColumnProjects.Contains(ProjectOf(from)) || scope.ColumnProjects.Contains(ProjectOf(to)));
    }

    // The table a node BELONGS to: itself in one table, its table in a column.
    private static string TablePrefixOf(string objectKey)
    {
        // Table keys return here unchanged, while column keys are cut at the last separator, so
        // the column name is removed.
        var table = GoogleBigQueryProvider.KeyWithoutSuffix(objectKey);
        if (!IsColumnObjectKey(objectKey)) { return table; }

        var separator = table.LastIndexOf(ObjectKeySeparator, StringComparison.Ordinal);
        return separator < 0 ? table : table[..separator];
    }

    private static string ProjectOf(string objectKey)
    {
        // Everything before the first separator is the project, and a key with no separator is
        // returned whole.
        var separator = objectKey.IndexOf(ObjectKeySeparator, StringComparison.Ordinal);
        return separator < 0 ? objectKey : objectKey[..separator];
    }

    /// <summary>
    /// Rows of a previously written snapshot whose dataset this scan still scans — this scan's own rows always win.
    /// </summary>
    internal static (List<object[]> Rows, int Carried) CarryOverDataform(List<object[]> rows, IEnumerable<object[]> previous, IReadOnlySet<string> scannedDatasetKeys)
    {
        // Rows of this scan must hold a string in their first element. A cast failure throws
        // instead of skipping the row, unlike the check on previous rows.
        var known = new HashSet<string>(rows.Select(r => (string)r[0]), StringComparer.Ordinal);
        var result = new List<object[]>(rows);
        var carried = 0;

        foreach (var table in previous)
        {
            if (table.Length < 2 || table[0] is not string key || table[1] is not string datasetKey) { continue; }

            // Only previous rows whose dataset key (the second element) is still scanned are
            // considered.
            if (!scannedDatasetKeys.Contains(datasetKey)) { continue; }

            if (!known.Add(key)) { continue; }

            // Unlike carried lineage edges, a Dataform row is kept whole, with all of its columns.
            result.Add(table);
            carried++;
        }

        return (result, carried);
    }

    private static bool IsDependencyMessageType(string messageType)
    {
        // Matches the exact name, or any prefix followed by an underscore, ignoring case. For
        // example, "x_" + DependencyMessageType matches, but "x" + DependencyMessageType does not.
        return messageType.Equals(DependencyMessageType, StringComparison.OrdinalIgnoreCase)
               || messageType.EndsWith("_" + DependencyMessageType, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDataformActionMessageType(string messageType)
    {
        return messageType.Equals(DataformActionMessageType, StringComparison.OrdinalIgnoreCase)
               || messageType.EndsWith("_" + DataformActionMessageType, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<(QueryRequest, List<object[]>, IReadOnlySet<string>, IReadOnlySet<string>)?> GetDataform(GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries)
    {
        // The first matching query across all lookup groups is used, and any later matches are
        // ignored.
        var dataformQuery = queries
            .SelectMany(x => x)
            .FirstOrDefault(x => IsDataformActionMessageType(x.MessageType));

        if (dataformQuery is null)
        {
            _logger.LogWarning("ScanLineage is on but no '{MessageType}' query is registered — install the package with the Dataform object type. Skipping.", DataformActionMessageType);
            // A null result tells the caller that Dataform was skipped, not that the fetch failed.
            return null;
        }

        try
        {
            var dataform = await provider.GetDataformActions();
            _logger.LogInformation("Data source {DataSource}: dataform finished, {MessageType}, {Count} models", dataformQuery.Identifier, dataformQuery.MessageType, dataform.Rows.Count);

            await LogIngestion(SeverityEnum.Information, IngestionLog.Info(DescribeDataformSummary(dataform), "Google BigQuery"));

            // Each Describe* check below returns null when it has nothing to report, and each
            // non-null message goes to both logs.
            var outcomeWarning = DescribeDataformOutcome(dataform);
            if (outcomeWarning is not null)
            {
                _logger.LogWarning("Data source {DataSource}: {Warning}", dataformQuery.Identifier, outcomeWarning);
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(outcomeWarning, "Google BigQuery"));
            }

            var noModelsWarning = DescribeDataformNoModels(dataform);
            if (noModelsWarning is not null)
            {
                _logger.LogWarning("Data source {DataSource}: {Warning}", dataformQuery.Identifier, noModelsWarning);
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(noModelsWarning, "Google BigQuery"));
            }

            var outOfScopeWarning = DescribeDataformOutOfScope(dataform);
            if (outOfScopeWarning is not null)
            {
                _logger.LogWarning("Data source {DataSource}: {Warning}", dataformQuery.Identifier, outOfScopeWarning);
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(outOfScopeWarning, "Google BigQuery"));
            }

            var noRepositoriesWarning = DescribeDataformNoRepositories(dataform);
            if (noRepositoriesWarning is not null)
            {
                // The same message is logged as a warning or as information, depending on the
                // provider settings.
                if (DataformNoRepositoriesIsWarning(dataform, provider.Settings))
                {
                    _logger.LogWarning("Data source {DataSource}: {Warning}", dataformQuery.Identifier, noRepositoriesWarning);
                    await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(noRepositoriesWarning, "Google BigQuery"));
                }
                else
                {
                    _logger.LogInformation("Data source {DataSource}: {Message}", dataformQuery.Identifier, noRepositoriesWarning);
                    await LogIngestion(SeverityEnum.Information, IngestionLog.Info(noRepositoriesWarning, "Google BigQuery"));
                }
            }

            // Returns the query, the action rows, the projects left unconfirmed, and the projects
            // that have repositories.
            return (dataformQuery, dataform.Rows, dataform.UnconfirmedProjects, dataform.ProjectsWithRepositories);
        }
        catch (Exception ex)
        {
            // Any failure, including one raised while logging above, is recorded as a failed query
            // and then rethrown, so the caller still sees the exception.
            await LogIngestion(SeverityEnum.Error, IngestionLog.QueryFailed(ex, dataformQuery.MessageType, dataformQuery.Source, dataformQuery.Key, null));
            throw;
        }
    }
}
