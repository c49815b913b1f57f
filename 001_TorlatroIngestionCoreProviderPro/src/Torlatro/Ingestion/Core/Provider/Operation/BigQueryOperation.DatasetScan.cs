/*
 * Scans BigQuery datasets in parallel while keeping each dataset's output all-or-nothing.
 * ScanDatasets runs a per-dataset delegate with bounded parallelism. ScanDatasetFull and
 * ScanDatasetDiff run one dataset's queries into a DatasetRun that holds the results until the
 * dataset finishes, and EmitHeld then writes them to the progress channel. A DatasetReadException
 * makes Skip delete the run's files and record the run; in diff mode the previous scan's output is
 * kept where possible and empty output is written otherwise. Afterwards skipped datasets are
 * reported, and the scan throws if every dataset was skipped. Lineage keys, skipped runs, file
 * managers, the degrade summary and the ingestion log are shared between datasets and are guarded
 * by locks or a semaphore.
 */
using Google;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>
    /// An object key ends in this separator followed by a type suffix; for "a|#|b|#|tc" the suffix
    /// is "tc", taken after the last separator.
    /// </summary>
    private const string KeySuffixSeparator = "|#|";

    /// <summary>
    /// Filled by Skip under a lock on this list and cleared at the start of each ScanDatasets.
    /// </summary>
    private readonly List<DatasetRun> _skippedRuns = [];
    /// <summary>
    /// Replaced by ScanDatasets with the caller's instance, so every dataset delegate captures into
    /// the same set of keys.
    /// </summary>
    private LineageKeys _keys = new();

    /// <summary>
    /// The object keys the dataset scans wrote, collected for lineage: tables and views by their
    /// fully-qualified name, columns, and datasets.
    /// </summary>
    internal sealed class LineageKeys
    {
        /// <summary>
        /// The one lock guarding all four collections; ScannedKeys takes its copy under it.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Maps a dotted name to its full object key; a later capture of the same name overwrites
        /// the earlier key.
        /// </summary>
        private readonly Dictionary<string, string> _fqnToObjectKey = new(StringComparer.Ordinal);
        private readonly HashSet<string> _columnObjectKeys = new(StringComparer.Ordinal);
        private readonly HashSet<string> _datasetKeys = new(StringComparer.Ordinal);
        private readonly HashSet<string> _scannedKeys = new(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> FqnToObjectKey => _fqnToObjectKey;

        public IReadOnlySet<string> ColumnObjectKeys => _columnObjectKeys;

        public IReadOnlySet<string> DatasetKeys => _datasetKeys;

        public IReadOnlySet<string> ScannedKeys()
        {
            lock (_gate)
            {
                // Returns a copy, so the caller can iterate it while other datasets keep
                // capturing.
                return new HashSet<string>(_scannedKeys, StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Files the row by the object key in its first column. Rows of several datasets arrive at once.
        /// </summary>
        public void Capture(object[] row)
        {
            // Rows whose first value is not a string, or is a string without the separator, are
            // ignored.
            if (row.Length == 0 || row[0] is not string key || key.LastIndexOf(KeySuffixSeparator, StringComparison.Ordinal) < 0)
            {
                return;
            }

            var suffix = key[(key.LastIndexOf(KeySuffixSeparator, StringComparison.Ordinal) + KeySuffixSeparator.Length)..];
            lock (_gate)
            {
                // A key with suffix "s" is recorded only as a dataset key and never counts as
                // scanned.
                if (suffix == "s")
                {
                    _datasetKeys.Add(key);
                    return;
                }

                // A key with suffix "p" is dropped entirely.
                if (suffix == "p")
                {
                    return;
                }

                _scannedKeys.Add(key);
                // Every other key counts as scanned. Keys ending in tc or vc are filed as columns,
                // and the rest are indexed by name.
                if (IsColumnObjectKey(key))
                {
                    _columnObjectKeys.Add(key);
                }
                else
                {
                    // The name is the key without its suffix, with each ObjectKeySeparator
                    // replaced by a dot.
                    _fqnToObjectKey[GoogleBigQueryProvider.KeyWithoutSuffix(key).Replace(ObjectKeySeparator, ".", StringComparison.Ordinal)] = key;
                }
            }
        }
    }

    /// <summary>
    /// One dataset's scan. Its results are held back until the dataset was read to the end; a dataset that
    /// could not be read is skipped with the query and failure that stopped it.
    /// </summary>
    internal sealed class DatasetRun(string scope)
    {
        public string Scope { get; } = scope;

        public List<QueryResult> Results { get; } = [];

        /// <summary>
        /// Stays MissingUntilNextRun for full scans; ScanDatasetDiff replaces it after a skip.
        /// </summary>
        public DatasetSkipOutcome Outcome { get; set; } = DatasetSkipOutcome.MissingUntilNextRun;

        /// <summary>
        /// Starts at 0; CarryOverPreviousDiff raises it to one more than the carried generation,
        /// and ScanDatasetDiff reads 0 as not scanned before.
        /// </summary>
        public int SkippedInARow { get; set; }

        public QueryRequest? FailedQuery { get; set; }

        public Exception? Failure { get; set; }
    }

    /// <summary>A failure of one query that concerns its dataset alone.</summary>
    internal sealed class DatasetReadException(QueryRequest query, Exception inner) : Exception(inner.Message, inner)
    {
        /// <summary>
        /// The query whose failure stopped the dataset; Skip records it on the run.
        /// </summary>
        public QueryRequest Query { get; } = query;
    }

    internal sealed partial class DegradeSummary
    {
        /// <summary>
        /// Message types match without regard to case, and outcomes must match exactly. The hash
        /// uses the same case-insensitive comparer, so ("Tables", Empty) and ("tables", Empty)
        /// share one entry.
        /// </summary>
        private sealed class KeyComparer : IEqualityComparer<(string MessageType, DegradeOutcome Outcome)>
        {
            public bool Equals((string MessageType, DegradeOutcome Outcome) x, (string MessageType, DegradeOutcome Outcome) y) =>
                x.Outcome == y.Outcome && string.Equals(x.MessageType, y.MessageType, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode((string MessageType, DegradeOutcome Outcome) key) =>
                HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.MessageType), key.Outcome);
        }
    }

    /// <summary>Column objects carry a <c>tc</c> or <c>vc</c> type suffix.</summary>
    private static bool IsColumnObjectKey(string objectKey) =>
        objectKey.EndsWith("|#|tc", StringComparison.Ordinal) || objectKey.EndsWith("|#|vc", StringComparison.Ordinal);

    /// <summary>The ingestion log is written by one caller at a time, as datasets run in parallel.</summary>
    private async Task LogIngestion(SeverityEnum severity, IngestionLog log)
    {
        // Release sits in finally, so a failing log call does not block the next writer.
        await _logGate.WaitAsync();
        try
        {
            await _progressWriter.Logger.Log(severity, log);
        }
        finally
        {
            _logGate.Release();
        }
    }

    /// <summary>
    /// Calls into the file manager are serialized across the datasets that run in parallel.
    /// </summary>
    private FullTypeFileManager.FileInfo FileInfoOf(FullTypeFileManager fileManager, QueryRequest query)
    {
        lock (_fileManagerLock)
        {
            return fileManager.GetFileInfo(query);
        }
    }

    private HashFileInfo FileInfoOf(DiffTypeFileManager fileManager, QueryRequest query)
    {
        lock (_fileManagerLock)
        {
            return fileManager.GetFileInfo(query);
        }
    }

    /// <summary>Sends a result on, or holds it in its dataset run until the dataset was read to the end.</summary>
    private async Task Emit(QueryResult result, DatasetRun? run)
    {
        // Without a run the result goes straight to the channel; with a run it waits for EmitHeld,
        // or is dropped by Skip.
        if (run == null)
        {
            await _progressWriter.Channel.Writer.WriteAsync(result);
            return;
        }

        lock (run.Results)
        {
            run.Results.Add(result);
        }
    }

    /// <summary>
    /// Copies every option except the counter, so a scan can count its bytes into its own
    /// PayloadCounter without changing the caller's options.
    /// </summary>
    private static OutputWriterOptions WithCounter(OutputWriterOptions options, PayloadCounter counter) => new()
    {
        BatchSize = options.BatchSize,
        CompressionType = options.CompressionType,
        ConvertBooleanToNumeric = options.ConvertBooleanToNumeric,
        SimpleMapping = options.SimpleMapping,
        PayloadCounter = counter,
    };

    /// <summary>
    /// Records the degrade under the run's dataset when a run exists, and under source otherwise;
    /// the lock is needed because datasets record concurrently.
    /// </summary>
    private void RecordDegrade(DatasetRun? run, string messageType, string source, string error, string? hint = null,
        DegradeOutcome outcome = DegradeOutcome.Empty)
    {
        lock (_degradedLock)
        {
            _degraded.Record(messageType, run?.Scope ?? source, error, hint, outcome);
        }
    }

    /// <summary>Runs the scan, then reports once what degraded in it, out of <paramref name="totalDatasets"/>.</summary>
    private async Task RunWithDegradeSummary(int totalDatasets, Func<Task> scan)
    {
        // A fresh summary for each scan, so warnings from an earlier scan are not reported again.
        _degraded = new DegradeSummary();
        try
        {
            await scan();
        }
        finally
        {
            // Runs in finally, so degrades are reported even when the scan throws; each warning
            // goes to both the logger and the ingestion log.
            foreach (var warning in _degraded.Describe(totalDatasets))
            {
                _logger.LogWarning("{Warning}", warning);
                await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(warning, "Google BigQuery"));
            }
        }
    }

    /// <summary>
    /// With attempt 2 and a delay of 1.5 s the text reads "attempt 2 of …, trying again in 1.5 s";
    /// the format "0.#" prints 2 s as "2" and 1.25 s as "1.3".
    /// </summary>
    private static string describeQueryRetry(string what, int attempt, TimeSpan delay, GoogleApiException e) =>
        $"{what}: attempt {attempt} of {GoogleBigQueryProvider.QueryMaxAttempts} failed with a temporary error " +
        $"({DescribeQueryError(e)}); trying again in {delay.TotalSeconds:0.#} s.";

    /// <summary>
    /// Scans the datasets, <paramref name="parallel"/> at a time. A dataset that could not be read is skipped
    /// and reported; when none could be read the scan stops.
    /// </summary>
    private async Task ScanDatasets(IReadOnlyList<string> datasets, int parallel, Func<string, CancellationToken, Task> scan, LineageKeys keys)
    {
        // Set before any delegate starts, so every dataset captures into the caller's keys.
        _keys = keys;
        _skippedRuns.Clear();
        // Math.Max turns a parallelism of 0 or less into 1. An exception other than
        // DatasetReadException escapes its dataset and ends the whole ForEachAsync.
        await Parallel.ForEachAsync(datasets, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel) },
            async (dataset, ct) => await scan(dataset, ct));

        // Sorting by scope makes the report order independent of the order in which datasets
        // finished.
        var skipped = _skippedRuns.OrderBy(r => r.Scope, StringComparer.Ordinal).ToList();
        // The scan fails only when all datasets were skipped; with 3 datasets and 3 skipped it
        // throws, and with 2 skipped it warns. An empty dataset list never throws.
        if (skipped.Count > 0 && skipped.Count == datasets.Count)
        {
            throw new InvalidOperationException(DescribeEveryDatasetFailed(skipped));
        }

        // For example, 8 skipped runs against a MaxDatasetWarnings of 5 give five detailed
        // warnings and one line naming the other three in sorted order.
        foreach (var run in skipped.Take(MaxDatasetWarnings))
        {
            var warning = $"Google BigQuery: dataset {run.Scope} could not be read ({run.FailedQuery?.MessageType}: " +
                          $"{DescribeQueryError(run.Failure!)}) and was skipped. {DescribeSkipOutcome(run)}";
            _logger.LogWarning("{Warning}", warning);
            await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(warning, "Google BigQuery"));
        }

        if (skipped.Count > MaxDatasetWarnings)
        {
            // This summary line goes to the ingestion log only, not to _logger.
            await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(
                $"Google BigQuery: {skipped.Count - MaxDatasetWarnings} more dataset(s) were skipped the same way: " +
                string.Join(", ", skipped.Skip(MaxDatasetWarnings).Select(r => r.Scope)) + ".", "Google BigQuery"));
        }
    }

    private async Task ScanDatasetFull(GoogleBigQueryProvider provider, string dataset, IEnumerable<QueryRequest> datasetQueries,
        FullTypeFileManager fileManager, OutputWriterOptions options, CancellationToken ct)
    {
        // Holds this dataset's results, so they are emitted together or not at all.
        var run = new DatasetRun(dataset);
        try
        {
            await RunQueriesFull(provider, datasetQueries, fileManager, options, _keys, run, ct);
            // The models are read after the queries into the same run, so their results are held,
            // and dropped on a skip, together with the queries' results.
            await EmitBqmlModelsFull(provider, datasetQueries, fileManager, options, ct, run);
        }
        catch (DatasetReadException e)
        {
            // A skipped full-mode dataset emits nothing, and its Outcome stays
            // MissingUntilNextRun.
            Skip(run, e);
            return;
        }

        // Reached only when the whole dataset was read.
        await EmitHeld(run);
    }

    private async Task ScanDatasetDiff(GoogleBigQueryProvider provider, string dataset, IEnumerable<QueryRequest> datasetQueries,
        DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options, CancellationToken ct)
    {
        var run = new DatasetRun(dataset);
        try
        {
            await RunQueriesDiff(provider, datasetQueries, diffTypeFileManager, options, _keys, run, ct);
            await EmitBqmlModelsDiff(provider, datasetQueries, diffTypeFileManager, options, ct, run);
        }
        catch (DatasetReadException e)
        {
            // Skip empties the run first, so the carried-over and empty outputs written below are
            // the run's only results.
            Skip(run, e);
            // The dataset's previous objects are kept where the previous scan left any; the queries
            // that have none are written empty.
            var outcomes = new List<CarryOver>();
            // Only queries that pass RunsAsSqlQuery, plus the dataset's BQML model query, get
            // output after a skip.
            foreach (var query in datasetQueries.Where(q => RunsAsSqlQuery(q, provider.Settings) || q == BqmlModelQuery(provider.Settings, datasetQueries)))
            {
                // With capped false the previous output is kept however many scans in a row have
                // already kept it.
                var carry = await CarryOverPreviousDiff(query, diffTypeFileManager, options, _keys, run, capped: false);
                // Any outcome other than Kept leaves the query with empty diff output instead.
                if (carry != CarryOver.Kept)
                {
                    await EmitEmptyDiff(query, diffTypeFileManager, options, run);
                }

                outcomes.Add(carry);
            }

            // Kept only when every query was kept. Otherwise 0 in SkippedInARow means
            // NotScannedBefore; for example, one query Kept at generation 0 and one NotPossible
            // give SkippedInARow 1 and so NotKept.
            run.Outcome = outcomes.Count > 0 && outcomes.All(c => c == CarryOver.Kept) ? DatasetSkipOutcome.Kept
                : run.SkippedInARow == 0 ? DatasetSkipOutcome.NotScannedBefore
                : DatasetSkipOutcome.NotKept;
        }

        await EmitHeld(run);
    }

    /// <summary>Drops what the skipped dataset had written and records why it stopped.</summary>
    private void Skip(DatasetRun run, DatasetReadException e)
    {
        // Deletes every file the held results point to. A file that cannot be deleted is logged
        // and left in place, and the skip goes on.
        foreach (var (_, path, _) in run.Results.SelectMany(r => r.Paths))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not remove {Path} of a skipped dataset", path);
            }
        }

        run.Results.Clear();
        run.FailedQuery = e.Query;
        // The inner exception is the failure of the query itself, which the report later
        // describes.
        run.Failure = e.InnerException;
        // Runs of parallel datasets add to the list at the same time.
        lock (_skippedRuns)
        {
            _skippedRuns.Add(run);
        }
    }

    private async Task EmitHeld(DatasetRun run)
    {
        // Results reach the channel in the order the run held them.
        foreach (var result in run.Results)
        {
            await _progressWriter.Channel.Writer.WriteAsync(result);
        }
    }

    /// <summary>
    /// Writes empty diff output and passes the given outcome through, so a caller can do both in
    /// one return.
    /// </summary>
    private async Task<DegradeOutcome> EmitEmptyDiffAs(DegradeOutcome outcome, QueryRequest query, DiffTypeFileManager diffTypeFileManager,
        OutputWriterOptions options, DatasetRun? run)
    {
        await EmitEmptyDiff(query, diffTypeFileManager, options, run);
        return outcome;
    }

    /// <summary>
    /// Keeps the previous scan's output of the query as this scan's, so its diff is empty. Not possible without
    /// a previous output; with <paramref name="capped"/>, not after <see cref="MaxCarryGenerations"/> scans in a
    /// row that kept it.
    /// </summary>
    private async Task<CarryOver> CarryOverPreviousDiff(QueryRequest query, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options,
        LineageKeys? keys, DatasetRun? run, bool capped)
    {
        var info = FileInfoOf(diffTypeFileManager, query);
        // Carrying needs a recorded last output path and both the previous output file and its
        // hash file on disk.
        if (string.IsNullOrEmpty(info.LastOutputPath) || !File.Exists(info.LastOutputPath) || !File.Exists(info.LastHashPath))
        {
            return CarryOver.NotPossible;
        }

        var generation = ReadCarryGeneration(info.LastOutputPath);
        // With capped set, a generation at or above MaxCarryGenerations is refused and the caller
        // decides what to write.
        if (capped && generation >= MaxCarryGenerations)
        {
            return CarryOver.CapReached;
        }

        try
        {
            // Both the output and its hash are copied to this scan's paths, so the next diff
            // compares against the same snapshot.
            CopyFile(info.LastOutputPath, info.OutputPath);
            CopyFile(info.LastHashPath, info.HashPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Data source {DataSource}: the previous {MessageType} output could not be kept", query.Identifier, query.MessageType);
            if (run != null)
            {
                // After a failed copy, SkippedInARow still reflects how many scans in a row had
                // kept the output.
                run.SkippedInARow = generation + 1;
            }

            return CarryOver.NotPossible;
        }

        if (keys != null)
        {
            // The kept snapshot's rows are captured again, so its objects still count as scanned
            // for lineage.
            foreach (var row in await ReadPreviousSnapshot(info.LastOutputPath, query))
            {
                keys.Capture(row);
            }
        }

        RecordCarryGeneration(info, true);
        if (run != null)
        {
            // Across queries the largest value wins; generations 0 and 2 leave 3.
            run.SkippedInARow = Math.Max(run.SkippedInARow, generation + 1);
        }

        return CarryOver.Kept;
    }

    /// <summary>
    /// The models of the dataset from models.list, tried again on a temporary failure; on a failure the rows are
    /// null and the failure says why.
    /// </summary>
    private async Task<(List<object[]>? Rows, GoogleApiException? Failure, bool Transient)> GetBqmlModels(
        GoogleBigQueryProvider provider, QueryRequest query, string? scope, CancellationToken ct)
    {
        // Retries until success, a non-transient error or BqmlMaxAttempts. The wait grows
        // linearly: one BqmlRetryDelay after attempt 1, two after attempt 2.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A null scope lists models through the provider-wide overload; otherwise the
                // listing is limited to that dataset.
                return (scope == null ? await provider.GetBqmlModels(ct) : await provider.GetBqmlModels(scope, ct), null, false);
            }
            catch (GoogleApiException e) when (!ct.IsCancellationRequested)
            {
                // The filter lets failures raised during cancellation pass out unchanged.
                // Transient tells the caller whether the last failure was a temporary one.
                var transient = IsTransientApiError(e);
                if (!transient || attempt >= BqmlMaxAttempts)
                {
                    _logger.LogWarning("Data source {DataSource}: {Warning}", query.Identifier,
                        DescribeBqmlModelsUnavailable(scope ?? query.Source, e));
                    return (null, e, transient);
                }

                // Cancellation during the wait throws from Task.Delay and ends the loop.
                await Task.Delay(BqmlRetryDelay * attempt, ct);
            }
        }
    }
}
