/*
 * Writes the Dataform and BigQuery ML model outputs of a BigQuery ingestion, for both full and
 * diff runs, and classifies Google API failures for the degrade messages. Dataform data arrives as
 * a tuple of the query, its rows, the repositories that could not be read and the repositories
 * that were read. A full run writes the rows as they are and warns about unread repositories. A
 * diff run is split in two: PrepareDataformDiff may merge in the previous snapshot's rows, and
 * WriteDataformDiff writes the diff file and records the carry-over and pattern projects. A failed
 * BQML models.list records a degrade and writes an empty or carried-over output instead of rows;
 * every path that writes output ends by posting a QueryResult with the written paths.
 */
using System.Net;
using System.Security.Cryptography;
using Google;
using Google.Apis.Requests;
using Google.Protobuf.WellKnownTypes;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;

using Microsoft.Extensions.Logging;
namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>
    /// A null tuple means there is no Dataform data, so nothing is written and no result is posted.
    /// The fourth element, the repositories that were read, is not used on the full path.
    /// </summary>
    private async Task WriteDataformFull(
        (QueryRequest Query, List<object[]> Rows, IReadOnlySet<string> Unconfirmed, IReadOnlySet<string> WithRepositories)? dataform,
        FullTypeFileManager fileManager,
        OutputWriterOptions options)
    {
        // A full ingestion has no previous scan to carry models over from, so the models that could not be read
        // are reported and removed until the next successful scan.
        if (dataform is not var (query, rows, unconfirmed, _))
            return;

        var info = FileInfoOf(fileManager, query);
        var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(info, options);
        foreach (var row in rows)
            await fileWriter.Write(row);
        // The writer is closed before the warning and the result are posted, so the file is
        // complete when its paths are reported.
        await fileWriter.Close();

        // The repository names are sorted ordinally so the message is the same from run to run,
        // e.g. {"b", "a"} is shown as "[a, b]".
        if (unconfirmed.Count > 0)
            await WarnNotCarriedOver(
                $"Dataform: this is a full ingestion, so the Dataform models of " +
                $"[{string.Join(", ", unconfirmed.Order(StringComparer.Ordinal))}] that could not be read this time " +
                "are removed until the next successful scan.");

        // Each output path is tagged Full, and the statistics are empty because Dataform rows are
        // not counted on this path.
        await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(
            query.MessageType,
            info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(),
            QueryStatistics.Empty));
    }

    /// <summary>
    /// Writes the Dataform part of a DIFF ingestion: this scan's models are compared with the previous scan's ones
    /// (<see cref="PrepareDataformDiff"/> decides what goes to the diff file), the diff file replaces the previous
    /// one, and the per-repository patterns of the repositories are recorded.
    /// </summary>
    internal async Task EmitDataformDiff(
        GoogleBigQueryProvider provider,
        ILookup<string, QueryRequest> queries,
        DiffTypeFileManager diffTypeFileManager,
        OutputWriterOptions options,
        LineageKeys keys)
    {
        // When PrepareDataformDiff returns null, WriteDataformDiff returns at once, so a run
        // without Dataform data writes nothing.
        var dataform = await PrepareDataformDiff(provider, queries, diffTypeFileManager, keys);
        await WriteDataformDiff(provider, dataform, options);
    }

    internal async Task<DataformDiff?> PrepareDataformDiff(
        GoogleBigQueryProvider provider,
        ILookup<string, QueryRequest> queries,
        DiffTypeFileManager diffTypeFileManager,
        LineageKeys keys)
    {
        // When some repositories could not be read and carrying over is allowed, the previous scan's models that
        // this scan did not read again are kept instead of being removed.
        if (await GetDataform(provider, queries) is not var (query, rows, unconfirmed, withRepositories))
            return null;

        var fileInfo = FileInfoOf(diffTypeFileManager, query);
        var carried = false;
        // The && short-circuits, so CarryOverAllowed is asked, and the previous snapshot is read,
        // only when at least one repository was not read.
        if (unconfirmed.Count > 0 && await CarryOverAllowed(fileInfo, "Dataform", "model(s)"))
        {
            // The previous snapshot is read from the last output path of this message type's diff
            // file.
            var previousRows = await ReadPreviousSnapshot(fileInfo.LastOutputPath, query);
            var (carriedRows, carriedCount) = CarryOverDataform(rows, previousRows, keys.DatasetKeys);
            rows = carriedRows;
            // carried is true only when at least one previous model was brought back. For example,
            // if one repository could not be read and three of its earlier models were not read
            // again, carriedCount is 3 and the warning names 3 model(s). With a count of zero, no
            // warning is logged.
            carried = carriedCount > 0;
            if (carriedCount > 0)
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(
                    $"Dataform: [{string.Join(", ", unconfirmed.Order(StringComparer.Ordinal))}] could not be read this time " +
                    $"(a transient failure, see above), so {carriedCount} model(s) from the previous scan that this scan did not " +
                    "read again were kept instead of being removed. Until every repository is read, a model removed from a " +
                    "repository that was read is kept as well. They are re-read on the next scan.",
                    "Google BigQuery"));
        }
        // carried, unconfirmed and withRepositories go into the result so that WriteDataformDiff
        // can record the carry generation and the repository patterns.
        return new DataformDiff(query, rows, fileInfo, carried, unconfirmed, withRepositories);
    }

    internal async Task WriteDataformDiff(
        GoogleBigQueryProvider provider,
        DataformDiff? dataform,
        OutputWriterOptions options)
    {
        // A null DataformDiff, as returned when there is no Dataform data, makes this method
        // return without writing.
        if (dataform is not var (query, rows, fileInfo, carried, unconfirmed, withRepositories))
            return;

        var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, options);

        foreach (var row in rows)
            await fileWriter.Write(row);
        await fileWriter.Close();

        // Runs after Close and records whether this diff file holds rows carried over from an
        // earlier scan.
        RecordCarryGeneration(fileInfo, carried);

        // The match pattern recorded with each repository: the previous scan's patterns with whatever this scan
        // learned (RecordDataformPatternProjects).
        RecordDataformPatternProjects(fileInfo,
            provider.DataformPatternProjects(withRepositories, unconfirmed, ReadDataformPatternProjects(fileInfo.LastOutputPath).Projects));

        // The added and deleted paths come from the diff file manager and are tagged Added and
        // Deleted. The statistics stay empty, as on the full path.
        var added = fileInfo.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
        var deleted = fileInfo.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));

        await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(
            query.MessageType,
            added.Concat(deleted).ToList(),
            QueryStatistics.Empty));
    }

    /// <summary>
    /// Matches, ignoring case, a message type equal to BqmlModelMessageType or one ending in an
    /// underscore followed by it. A name that ends with it but has no underscore before it does not
    /// match.
    /// </summary>
    internal static bool IsBqmlModelMessageType(string messageType)
        => messageType.Equals(BqmlModelMessageType, StringComparison.OrdinalIgnoreCase) ||
           messageType.EndsWith("_" + BqmlModelMessageType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when ScanBqmlModels is off or no query matches; when several queries match,
    /// only the first is used.
    /// </summary>
    private static QueryRequest? BqmlModelQuery(GoogleBigQueryProviderSettings settings, IEnumerable<QueryRequest> datasetQueries)
        => settings.ScanBqmlModels
            ? datasetQueries.FirstOrDefault(x => IsBqmlModelMessageType(x.MessageType))
            : null;

    /// <summary>
    /// BigQuery ML models are taken from <c>models.list</c> per dataset. A failed <c>models.list</c> degrades that one
    /// dataset (<see cref="BqmlModelsAdvice(Google.GoogleApiException)"/>): a full ingestion writes it empty, so its
    /// models are deleted.
    /// </summary>
    internal async Task EmitBqmlModelsFull(
        GoogleBigQueryProvider provider,
        IEnumerable<QueryRequest> datasetQueries,
        FullTypeFileManager fileManager,
        OutputWriterOptions options, CancellationToken ct = default, DatasetRun? run = null)
    {
        // Without a BQML model query, no file is written and no result is emitted.
        if (BqmlModelQuery(provider.Settings, datasetQueries) is not { } query)
            return;

        // GetBqmlModels gives null rows together with a failure and a transient flag. The failure!
        // below relies on a failure always being set when the rows are null.
        var (fullRows, failure, transient) = await GetBqmlModels(provider, query, run?.Scope, ct);
        if (fullRows is null)
        {
            // A transient failure is recorded as MissingUntilNextRun and any other failure as
            // Empty. Both write an empty full file, so the dataset's models are deleted.
            RecordDegrade(run, query.MessageType, query.Source, failure!.Message, BqmlModelsAdvice(failure),
                transient ? DegradeOutcome.MissingUntilNextRun : DegradeOutcome.Empty);
            await EmitEmptyFull(query, fileManager, options, run);
            return;
        }

        // The same PayloadCounter is placed in the writer options and given to the
        // StatisticsWriter, so the statistics can use what the writer counts.
        var payload = new PayloadCounter();
        var optionsWithCounter = WithCounter(options, payload);
        var statWriter = new StatisticsWriter(payload, true);

        var info = FileInfoOf(fileManager, query);
        var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(info, optionsWithCounter);
        // Each row goes to the file writer and the statistics writer at the same time, and the
        // pair is awaited before the next row, so the order of rows is kept.
        foreach (var row in fullRows)
            await Task.WhenAll(fileWriter.Write(row), statWriter.Write(row));
        await Task.WhenAll(fileWriter.Close(), statWriter.Close());

        var statistics = statWriter.Get(0L);
        await LogBqmlModelsDone(query, statWriter.RowCount, statistics);
        // Unlike the Dataform paths, the result is passed through Emit together with the dataset
        // run rather than written to the progress channel directly.
        await Emit(new QueryResult(
            query.MessageType,
            info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(),
            statistics), run);
    }

    internal async Task EmitBqmlModelsDiff(
        GoogleBigQueryProvider provider,
        IEnumerable<QueryRequest> datasetQueries,
        DiffTypeFileManager diffTypeFileManager,
        OutputWriterOptions options, CancellationToken ct = default, DatasetRun? run = null)
    {
        if (BqmlModelQuery(provider.Settings, datasetQueries) is not { } query)
            return;

        var (fullRows, failure, transient) = await GetBqmlModels(provider, query, run?.Scope, ct);

        if (fullRows is null)
        {
            // For a transient failure the previous diff is carried over if possible, passing no
            // lineage keys; otherwise an empty diff is written with the Empty outcome. The outcome
            // actually reached is what gets recorded.
            var outcome = transient
                ? await KeepPreviousOrEmptyDiff(query, diffTypeFileManager, options, null, run)
                : await EmitEmptyDiffAs(DegradeOutcome.Empty, query, diffTypeFileManager, options, run);
            RecordDegrade(run, query.MessageType, query.Source, failure!.Message, BqmlModelsAdvice(failure), outcome);
            return;
        }

        var payload = new PayloadCounter();
        var optionsWithCounter = WithCounter(options, payload);
        var statWriter = new StatisticsWriter(payload, true);

        var fileInfo = FileInfoOf(diffTypeFileManager, query);
        var fileWriter = OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, optionsWithCounter);
        foreach (var row in fullRows)
            await Task.WhenAll(fileWriter.Write(row), statWriter.Write(row));
        await Task.WhenAll(fileWriter.Close(), statWriter.Close());

        // The JSON-lite diff writer counts the changed objects itself.
        if (fileWriter is JsonLiteDiffRowOutputWriter diffWriter)
            statWriter.AddDiffCounters(diffWriter.Counters);

        var statistics = statWriter.Get(0L);
        await LogBqmlModelsDone(query, statWriter.RowCount, statistics);

        var added = fileInfo.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
        var deleted = fileInfo.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));
        await Emit(new QueryResult(query.MessageType, added.Concat(deleted).ToList(), statistics), run);
    }

    private async Task LogBqmlModelsDone(QueryRequest query, int rowCount, QueryStatistics statistics)
    {
        // The "g" format gives the short general form of the time span, e.g. one and a half
        // seconds is "0:00:01.5".
        var duration = (statistics.EndTime - statistics.StartTime).ToString("g");
        await LogIngestion(SeverityEnum.Information,
            IngestionLog.QueryCompleted(query.MessageType, query.Source, rowCount, duration));
        // The same completion is logged twice: once as an ingestion log entry and once to the
        // structured logger with named fields.
        _logger.LogInformation("Data source {DataSource}: models.list finished {Database}, {MessageType}, {Count}, {Duration}",
            query.Identifier, query.Source, query.MessageType, rowCount, duration);
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and returns the first
    /// GoogleApiException found, or null if the chain has none.
    /// </summary>
    private static Google.GoogleApiException? FindGoogleApiException(Exception e)
    {
        for (var current = e; current is not null; current = current.InnerException)
            if (current is Google.GoogleApiException api)
                return api;
        return null;
    }

    /// <summary>
    /// Whether the error carries the <c>quotaExceeded</c> reason.
    /// </summary>
    internal static bool IsQuotaExceeded(Google.GoogleApiException e)
        => e.Error?.Errors?.Any(x => string.Equals(x.Reason, "quotaExceeded", StringComparison.OrdinalIgnoreCase)) ?? false;

    /// <summary>
    /// Rate limits and server-side failures: HTTP 429, HTTP 5xx or one of the transient error reasons.
    /// </summary>
    internal static bool IsTransientApiError(Google.GoogleApiException e)
        => e.HttpStatusCode is HttpStatusCode.TooManyRequests ||
           (int)e.HttpStatusCode >= 500 ||
           e.Error?.Errors?.Any(x => x.Reason is not null && TransientReasons.Contains(x.Reason)) is true;

    /// <summary>
    /// When a dataset's models.list call fails transiently in a diff ingestion, the previous scan's diff file is
    /// carried over; when it could not be carried over, an empty diff is written instead.
    /// </summary>
    private async Task<DegradeOutcome> KeepPreviousOrEmptyDiff(QueryRequest query, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options, LineageKeys? keys,
        DatasetRun? run = null, bool capped = true)
    {
        // Kept maps to Kept. CapReached writes an empty diff marked NoLongerKept, and any other
        // result writes an empty diff marked NotKept.
        var carry = await CarryOverPreviousDiff(query, diffTypeFileManager, options, keys, run, capped);
        return carry == CarryOver.Kept
            ? DegradeOutcome.Kept
            : await EmitEmptyDiffAs(carry == CarryOver.CapReached ? DegradeOutcome.NoLongerKept : DegradeOutcome.NotKept,
                query, diffTypeFileManager, options, run);
    }

    /// <summary>
    /// Works synchronously, logging a warning and recording the degrade, and returns a completed
    /// task, so callers can await it like the other reporting methods.
    /// </summary>
    private Task WarnOptionalQueryDegraded(QueryRequest query, Exception e, DegradeOutcome outcome, DatasetRun? run = null)
    {
        _logger.LogWarning("Data source {DataSource}: optional query {MessageType} unavailable ({Outcome}). {Error}",
            query.Identifier, query.MessageType, outcome, e.Message);

        RecordDegrade(run, query.MessageType, query.Source, e.Message, outcome: outcome);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An exception with no GoogleApiException anywhere in its chain counts as not transient.
    /// </summary>
    private static bool IsTransientDegrade(Exception e)
        => FindGoogleApiException(e) is { } api && IsTransientApiError(api);

    /// <summary>
    /// The <c>bigquery.models.list</c> permission cannot be fixed within this product, so the wording points at the
    /// role that grants it.
    /// </summary>
    internal static string BqmlModelsAdvice(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Forbidden =>
            "Listing BigQuery ML models needs the bigquery.models.list permission: grant " +
            "roles/bigquery.metadataViewer (or roles/bigquery.dataViewer) to the service account on the scanned " +
            "datasets or their projects.",
        HttpStatusCode.NotFound => "The dataset was not found when its models were listed; it was probably deleted during the scan.",
        _ => $"The models.list call failed (HTTP {(int)status})."
    };

    /// <summary>
    /// <see cref="BqmlModelsAdvice(HttpStatusCode)"/> for a failure that already gave up on retrying: for a transient
    /// error the advice says that no grant is missing.
    /// </summary>
    internal static string BqmlModelsAdvice(Google.GoogleApiException e)
        => IsTransientApiError(e)
            ? $"models.list was rate-limited, over quota or failed on Google's side (HTTP {(int)e.HttpStatusCode}) " +
              "after 3 attempts; no grant is missing."
            : BqmlModelsAdvice(e.HttpStatusCode);

    /// <summary>
    /// Joins the dataset name, the advice and the original error message. For example, a
    /// non-transient HTTP 403 gives the permission wording, and a 503 gives the rate-limit wording.
    /// </summary>
    internal static string DescribeBqmlModelsUnavailable(string dataset, Google.GoogleApiException e)
        => $"BigQuery ML models could not be listed in dataset {dataset}. {BqmlModelsAdvice(e)} " +
           $"Error: {e.Message}";
}
