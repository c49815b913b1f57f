using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Security;
using Google;
using Google.Cloud.BigQuery.V2;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>
    /// Any outcome not matched above is treated as a full ingestion, whose skipped dataset's
    /// objects are removed from this load.
    /// </summary>
    private static string DescribeSkipOutcome(DatasetRun run) => run.Outcome switch
    {
        DatasetSkipOutcome.Kept =>
            "Its objects from the last scan that read it were kept instead of " +
            "being removed and are re-read on the next scan. " +
            $"Scans in a row that skipped it: {run.SkippedInARow}." +
            (run.SkippedInARow > 1
                ? " They stay kept for as long as the dataset is listed, so a failure " +
                  "that repeats on every scan needs a fix at the source."
                : ""),
        DatasetSkipOutcome.NotScannedBefore =>
            "It had not been scanned before, so its objects are missing until a scan " +
            "reads it.",
        DatasetSkipOutcome.NotKept =>
            "Its objects from the previous scan could not be kept (the previous " +
            "output could not be read or copied), so they are missing until a scan " +
            "reads it.",
        _ =>
            "This is a full ingestion, so its objects are missing from this load: " +
            "they are removed until a scan reads the dataset again."
    };

    // A scan in which every dataset failed is an access or configuration step, not a
    // series of findings: one line names the platform once, how many datasets failed and
    // the first failure, so a reader does not count forty near-identical lines.
    // [internal] so the reader can be verified.
    internal static string DescribeEveryDatasetFailed(
        IReadOnlyList<DatasetRun> failed)
        => $"Google BigQuery: none of the {failed.Count} dataset(s) in scope could be read, so " +
           "the scan was stopped: this is an access or configuration problem rather than one " +
           "bad dataset. First: " +
           $"{failed[0].Scope}, {failed[0].FailedQuery?.MessageType} " +
           $"({DescribeQueryError(failed[0].Failure)}).";

    // One line for a dataset failure: scrubbed error text when a Google error is in
    // the chain, otherwise the exception message, trimmed. [internal] so the reader and
    // summary can be verified directly.
    internal static string DescribeQueryError(Exception e)
    {
        var api = FindGoogleApiException(e);
        if (api != null)
        {
            // A status code of zero means no HTTP status was recorded, so the prefix is left out
            // instead of printing "HTTP 0".
            var prefix = api.HttpStatusCode == 0 ? "" : $"HTTP {(int)api.HttpStatusCode}: ";
            // The structured error message is preferred and the exception message is used when it
            // is blank. Either one passes through UriUserInfo.Scrub before trimming, so it can
            // appear in logs and summaries.
            return DegradeSummary.TrimError(UriUserInfo.Scrub(
                prefix + (string.IsNullOrWhiteSpace(api.Error?.Message) ? api.Message : api.Error!.Message)));
        }
        // A null exception gives an empty message here instead of throwing.
        return DegradeSummary.TrimError(UriUserInfo.Scrub(e?.Message ?? string.Empty));
    }

    // Mirrors RunQueries' effective-billing-project choice without assuming the real Google
    // provider. A provider whose project resolution itself throws has already failed; do not
    // let a second helper call replace that directive setup error with a scan-success path.
    private static string? JobProjectOf(GoogleBigQueryProvider provider)
    {
        try
        {
            // Only an ArgumentException is caught; the value of null then leaves the project-name
            // check out, so the failure is classified by its reasons and message text alone.
            return provider.DefaultProject;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    // Cancellation is checked first because it must abort the scan. A failure without a
    // Google error in its chain cannot be proven dataset-local, so it stays global.
    internal static bool IsGlobalQueryFailure(Exception e, string? jobProject)
    {
        // The whole inner-exception chain is walked, so a cancellation wrapped by the client
        // library still stops the scan instead of counting as one dataset's failure.
        for (var inner = e; inner != null; inner = inner.InnerException)
        {
            if (inner is OperationCanceledException)
            {
                return true;
            }
        }
        // An exception with no Google error anywhere in its chain is global; a Google error is
        // global when it is unauthorized, an unrecognized region, quota, transient, a fault of the
        // query text, or a refusal of the job project.
        return FindGoogleApiException(e) is not { } api ||
            api.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized ||
            GoogleBigQueryProvider.IsUnrecognizedRegion(api) ||
            IsQuotaExceeded(api) ||
            IsTransientApiError(api) ||
            IsOwnQueryError(api) ||
            IsJobProjectRefusal(api, jobProject);
    }

    // An invalidQuery reason or a syntax error means the query text itself is at fault,
    // not one dataset.
    private static bool IsOwnQueryError(GoogleApiException e) =>
        e.Error?.Errors?.Any(x => string.Equals(x.Reason, "invalidQuery", StringComparison.OrdinalIgnoreCase)) == true
        || (e.Message ?? string.Empty).Contains("Syntax error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text that does not name the job project in full is not a refusal of it, so a shared prefix
    /// from another project cannot make this provider call a per-dataset failure global.
    /// </summary>
    private static bool IsJobProjectRefusal(GoogleApiException e, string? jobProject) =>
        e.Error?.Errors?.Any(x => x.Reason is not null && JobProjectReasons.Contains(x.Reason)) == true ||
        new[] { e.Message, e.Error?.Message }
            .Concat(e.Error?.Errors?.Select(x => x.Message) ?? [])
            .OfType<string>()
            .Any(text => text.Contains("bigquery.jobs.create", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains("has not been used in project", StringComparison.OrdinalIgnoreCase) ||
                        (jobProject is not null && NamesProject(text, $"Access Denied: Project {jobProject}")));

    private static bool NamesProject(string text, string prefix)
    {
        // A match counts only where the project identifier ends right after the prefix.
        for (var at = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(prefix, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + prefix.Length;
            // Accepted only when the prefix reaches the end of the text or is followed by a
            // character that cannot continue a project identifier. For example, with job project
            // "acme", "Access Denied: Project acme-dev" is skipped, while "Access Denied: Project
            // acme: ..." matches.
            if (end == text.Length || !(char.IsLetterOrDigit(text[end]) || text[end] is '-' or '.' or '_'))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Besides ProjectMessageType itself, any message type ending in "_project" also counts as a
    /// project query.
    /// </summary>
    private static bool IsProjectMessageType(string messageType) =>
        messageType.Equals(ProjectMessageType, StringComparison.OrdinalIgnoreCase) ||
        messageType.EndsWith("_project", StringComparison.OrdinalIgnoreCase);

    // Resolves once per query, not once per row: every row of the project QUERY is the same
    // kind, and walking the metadata per row at the object count's scale is not cheap. Only a
    // regional ingestion takes this path at all; anywhere else the count is never even looked up.
    private static int? DatasetCountColumn(
        GoogleBigQueryProvider provider,
        QueryRequest query,
        IReadOnlyCollection<JsonMetadataColumn> metadata) =>
        IsProjectMessageType(query.MessageType) && provider.RegionSetting.Mode != GoogleBigQueryRegionMode.Auto
            ? metadata.FirstOrDefault(c => string.Equals(c.ColumnName, DatasetCountField, StringComparison.OrdinalIgnoreCase))?.ColumnId
            : null;

    // Rows of a project block carry a key ending in the project key suffix, so a result in
    // any other block passes through untouched.
    internal static void ApplyListedDatasetCount(GoogleBigQueryProvider provider, int? column, object?[] row)
    {
        // The key is the first column and must end in ProjectKeySuffix; the part before the suffix
        // is the project name passed to ListedDatasetCount. The column index is checked against
        // the row length, so a shorter row is left as it is.
        if (column is int c && c < row.Length &&
            row[0] is string key && key.EndsWith(ProjectKeySuffix, StringComparison.Ordinal) &&
            provider.ListedDatasetCount(key[..^ProjectKeySuffix.Length]) is { } count)
        {
            // Stored as long so the count has the same type whatever ListedDatasetCount returns.
            row[c] = (long)count;
        }
    }

    /// <summary>
    /// Closes the writer of a failed query and removes its partial output files, so one bad
    /// query leaves no half-written files behind.
    /// </summary>
    private async Task ReleaseFailedWriter(
        IRowOutputWriter writer, Func<IEnumerable<string>> paths,
        QueryRequest query, Exception failure)
    {
        try
        {
            await writer.Close();
        }
        catch (Exception closeFailure)
        {
            // A writer that cannot close may still hold its files open, so the paths are not
            // deleted; the close error is raised with the query failure's text kept in the
            // message.
            throw new IOException(
                $"{query.MessageType} in {query.Source}: the output could not be closed after the query failed " +
                $"({DescribeQueryError(failure)}): {closeFailure.Message}",
                closeFailure);
        }
        foreach (var path in paths())
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not remove {Path} of a failed query", path);
            }
        }
    }

    internal async Task RunQueriesDiff(GoogleBigQueryProvider provider, IEnumerable<QueryRequest> queries, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options, LineageKeys? keys, DatasetRun? run = null, CancellationToken ct = default)
    {
        var runnableQueries = queries.Where(x => RunsAsSqlQuery(x, provider.Settings));
        foreach (var query in runnableQueries)
        {
            ct.ThrowIfCancellationRequested();
            using var _ = _logger.BeginScope(new Dictionary<string, object>
            {
                ["MessageType"] = query.MessageType,
                ["Source"] = query.Source,
                ["QueryKey"] = query.Key
            });
            try
            {
                var queryCounter = new PayloadCounter();
                var queryOptions = WithCounter(options, queryCounter);
                var statWriter = new StatisticsWriter(queryCounter, true);

                // Inside a dataset run the query is transformed for that dataset's scope;
                // otherwise it runs once, untransformed by scope.
                var queryToRun = run == null
                    ? provider.ProcessTransformation(query)
                    : provider.ProcessTransformation(query, run.Scope);
                _logger.LogInformation("Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}",
                    query.Identifier,
                    query.MessageType,
                    query.Key,
                    QueryTextRedactor.Describe(queryToRun, _sensitiveLogging.Enabled));
                var result = await provider.RunQuery(queryToRun, ct);
                var metadata = GetMetadataColumns(result);
                statWriter.AddQueryMetadata(metadata);
                // Pinned once per query (here, not inside the enumeration loop) so a row can
                // tell the count column from any other column it happens to share a name with
                // without walking the metadata for every row of a potentially large result.
                var datasetCount = DatasetCountColumn(provider, query, metadata);
                var fileInfo = FileInfoOf(diffTypeFileManager, query);
                var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, queryOptions);

                try
                {
                    // Rows stream straight into both writers, so the whole result is never held in
                    // memory; a failure partway through leaves partial files that the catch below
                    // removes.
                    await foreach (var row in EnumerateBigQueryResults(result, ct))
                    {
                        ApplyListedDatasetCount(provider, datasetCount, row);
                        keys?.Capture(row);
                        // The file writer and the statistics writer get the same row at the same
                        // time; the row was already changed by the dataset count and seen by the
                        // lineage keys.
                        await Task.WhenAll(fileWriter.Write(row), statWriter.Write(row));
                    }
                }
                catch (Exception quickFailure)
                {
                    // The list of paths is built only after the failure, so every output the file
                    // manager named for this query is deleted: the main output, its hash, and each
                    // added and deleted file.
                    await ReleaseFailedWriter(fileWriter,
                        () => [fileInfo.OutputPath, fileInfo.HashPath,
                            .. fileInfo.DiffAddedPaths.Select(x => x.Item2),
                            .. fileInfo.DiffDeletedPaths.Select(x => x.Item2)],
                        query, quickFailure);
                    // The original failure is rethrown unchanged so the outer catches can still
                    // sort it as optional, dataset-local or global; only a failure to close
                    // replaces it.
                    throw;
                }
                // Every write in flight is settled first: awaiting one `Close` and returning
                // beside one still writing would report a complete file whose buffered rows are
                // still on their way.
                await Task.WhenAll(fileWriter.Close(), statWriter.Close());
                // Added and deleted counts exist only on the diff writer, so other writer types
                // leave them out of the statistics.
                if (fileWriter is JsonLiteDiffRowOutputWriter diffWriter)
                {
                    statWriter.AddDiffCounters(diffWriter.Counters);
                }
                var stats = statWriter.Get(0);

                await LogIngestion(SeverityEnum.Information, IngestionLog.QueryCompleted(
                    query.MessageType, query.Source, statWriter.RowCount,
                    (stats.EndTime - stats.StartTime).ToString("g")));
                var addedRecordFamilies = fileInfo.DiffAddedPaths
                    .Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
                var deletedRecordFamilies = fileInfo.DiffDeletedPaths
                    .Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));
                await Emit(new QueryResult(query.MessageType,
                    addedRecordFamilies.Concat(deletedRecordFamilies).ToList(), stats), run);
                _logger.LogInformation("Data source {DataSource}: Query finished {Database}, {MessageType}, {Count}",
                    query.Identifier, query.Source, query.MessageType, statWriter.RowCount);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation must reach the caller as-is, distinct from any
                // per-query failure.
                throw;
            }
            catch (Exception e) when (IsOptionalExpansionQuery(query.MessageType) && IsGracefulDegradeError(e))
            {
                // A transient failure keeps the previous output when that is possible, so a
                // passing error does not read as deleted records. Any other degradable failure
                // writes an empty diff.
                if (IsTransientDegrade(e))
                {
                    var outcome = await KeepPreviousOrEmptyDiff(query, diffTypeFileManager, options, keys, run,
                        true);
                    await WarnOptionalQueryDegraded(query, e, outcome, run);
                }
                else
                {
                    await WarnOptionalQueryDegraded(query, e, DegradeOutcome.Empty, run);
                    await EmitEmptyDiff(query, diffTypeFileManager, options, run);
                }
            }
            // Only a failure inside a dataset run that is provably dataset-local is reclassified;
            // every other failure stays global.
            catch (Exception e) when (run != null && !IsGlobalQueryFailure(e, JobProjectOf(provider)))
            {
                // The wrapped failure lets the caller skip this single dataset and go on with the
                // scan.
                throw new DatasetReadException(query, e);
            }
            catch (Exception e)
            {
                // The query text is logged only when sensitive logging is enabled.
                await LogIngestion(SeverityEnum.Error,
                    IngestionLog.QueryFailed(e, query.MessageType, query.Source, query.Key, _sensitiveLogging.Enabled ? query.Query : null));
                throw;
            }
        }
    }
}
