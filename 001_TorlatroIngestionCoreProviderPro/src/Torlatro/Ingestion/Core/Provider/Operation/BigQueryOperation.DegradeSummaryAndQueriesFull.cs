/*
 * Runs full-format BigQuery SQL queries and builds one-line warnings for queries that were allowed
 * to degrade. Each selected query is transformed, run through the provider, and its rows are
 * streamed into a JSON-lite file writer and a statistics writer before a QueryResult is emitted.
 * Failures are routed by catch order. A cancellation is rethrown. A degradable error on a query
 * that IsOptionalExpansionQuery accepts becomes a warning plus an empty full output. When a
 * DatasetRun is given, a failure that is not global becomes a DatasetReadException. Anything else
 * is logged and rethrown. DegradeSummary groups warnings by message type and outcome.
 */
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Google.Cloud.BigQuery.V2;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    internal sealed partial class DegradeSummary
    {
        // Keep the warning a one-liner: errors can be verbose, so only their first line is kept,
        // capped at this length.
        internal const int MaxErrorLength = 300;

        /// <summary>
        /// Entries are keyed by message type together with outcome, so one message type that
        /// degrades with two different outcomes gets two separate warning lines. Key equality is
        /// decided by KeyComparer.
        /// </summary>
        private readonly Dictionary<(string MessageType, DegradeOutcome Outcome), Entry> _entries = new(new KeyComparer());
        /// <summary>
        /// Records the order in which keys were first seen, because Describe walks this list rather
        /// than the dictionary, so warning lines come out in recording order.
        /// </summary>
        private readonly List<(string MessageType, DegradeOutcome Outcome)> _order = [];

        /// <summary>
        /// Only the first call for a key stores the dataset, trimmed error and hint; later calls
        /// only raise Count and drop their own details. For example, recording ("bqml_model",
        /// "ds1") and then ("bqml_model", "ds2") gives one entry with Count 2 and first dataset
        /// ds1.
        /// </summary>
        public void Record(string messageType, string dataset, string error, string? hint, DegradeOutcome outcome = DegradeOutcome.Empty)
        {
            var key = (messageType, outcome);
            if (_entries.TryGetValue(key, out var entry))
            {
                // Entry is a record class, so raising Count through the fetched reference updates
                // the stored entry in place without writing it back.
                entry.Count++;
            }
            else
            {
                _entries[key] = new Entry(messageType, outcome, dataset, TrimError(error), hint);
                _order.Add(key);
            }
        }

        /// <summary>
        /// Builds one sentence per key. The total is raised to at least the entry's count, so the
        /// text never reports more failures than datasets: Count 3 with totalDatasets 0 reads "3 of
        /// 3".
        /// </summary>
        public IReadOnlyList<string> Describe(int totalDatasets)
        {
            return _order.Select(key =>
            {
                var entry = _entries[key];
                // The hint is appended after a single space only when one was recorded; otherwise
                // nothing is added.
                var tail = entry.Hint == null ? string.Empty : " " + entry.Hint;
                var where = $"{entry.Count} of {Math.Max(totalDatasets, entry.Count)} dataset(s) (first: {entry.FirstDataset} — {entry.FirstError})";

                // The outcome picks the wording; DegradeOutcome.Empty and any value not listed
                // fall to the final "degraded to empty" sentence.
                return entry.Outcome switch
                {
                    DegradeOutcome.Kept => $"{entry.MessageType}: could not be read in {where} because of a transient error; the objects " +
                                           $"from the previous scan were kept instead of being removed and are re-read on the next scan.{tail} " +
                                           "The rest of the scan is unaffected.",

                    DegradeOutcome.MissingUntilNextRun => $"{entry.MessageType}: could not be read in {where} because of a transient error; this is a full " +
                                                          $"ingestion, so those objects are missing until the next successful scan.{tail} " +
                                                          "The rest of the scan is unaffected.",

                    DegradeOutcome.NotKept => $"{entry.MessageType}: could not be read in {where} because of a transient error, and the objects " +
                                              "from the previous scan could not be kept (no previous scan output, or it could not be read or copied), " +
                                              "so they are missing until the next successful scan." + tail + " The rest of the scan is unaffected.",

                    DegradeOutcome.NoLongerKept => $"{entry.MessageType}: could not be read in {where} because of a transient error, for the " +
                                                   "4th scan in a row. The objects kept from earlier scans are no longer " +
                                                   "kept: they are removed until a scan reads them again. A failure that repeats on every scan is " +
                                                   "not transient." + tail + " The rest of the scan is unaffected.",

                    _ => $"{entry.MessageType}: degraded to empty in {where}.{tail} The rest of the scan is unaffected."
                };
            }).ToList();
        }

        /// <summary>
        /// A null error is treated as empty. Only the text before the first '\n' is kept, and Trim
        /// also removes a trailing '\r'. A line longer than 300 characters is cut to 300 and gets
        /// "...", so a 500-character line becomes 303 characters.
        /// </summary>
        internal static string TrimError(string error)
        {
            var oneLine = (error ?? string.Empty).Split('\n', 2)[0].Trim();

            return oneLine.Length <= MaxErrorLength ? oneLine : oneLine[..MaxErrorLength] + "...";
        }

        private sealed partial record Entry(string MessageType,
                                            DegradeOutcome Outcome,
                                            string FirstDataset,
                                            string FirstError,
                                            string? Hint)
        {
            public string MessageType { get; init; } = MessageType;

            /// <summary>
            /// Count starts at 1 because an Entry is only created by the first Record call for its
            /// key.
            /// </summary>
            public int Count { get; set; } = 1;
        }
    }

    /// <summary>
    /// Format names are matched without regard to case, so "full" and "FULL" both match the Full
    /// format.
    /// </summary>
    private static readonly HashSet<string> SupportedFormats = new(new[]
    {
        IngestionFormatType.Full.Name,
        IngestionFormatType.Diff.Name,
    }, StringComparer.OrdinalIgnoreCase);

    // Message types whose source the operator can switch off.
    private static readonly Dictionary<string, Func<GoogleBigQueryProviderSettings, bool>> GatedQueries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["materialized_view"] = static s =>
            s.ScanMaterializedViewsExternal,

        ["materialized_view_column"] = static s =>
            s.ScanMaterializedViewsExternal,

        ["external_table"] = static s =>
            s.ScanMaterializedViewsExternal,

        ["external_table_column"] = static s =>
            s.ScanMaterializedViewsExternal,

        ["bqml_model"] = static s =>
            s.ScanBqmlModels,
    };

    private static readonly GoogleBigQueryDataformRepositoryOutcome[] DataformOutcomeOrder =
    [
        GoogleBigQueryDataformRepositoryOutcome.Models,
        GoogleBigQueryDataformRepositoryOutcome.StudioAsset,
        GoogleBigQueryDataformRepositoryOutcome.NeverCompiled,
        GoogleBigQueryDataformRepositoryOutcome.OnlyWorkspaceCompilations,
        GoogleBigQueryDataformRepositoryOutcome.OnlyFailedCompilations,
        GoogleBigQueryDataformRepositoryOutcome.NoRelationActions,
    ];

    private static readonly GoogleBigQueryLineageScope NothingUnconfirmed = new(
        false,
        new HashSet<string>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// BigQuery error reason strings collected as one group and matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> TransientReasons = new(StringComparer.OrdinalIgnoreCase)
    {
        "rateLimitExceeded",
        "userRateLimitExceeded",
        "quotaExceeded",
        "backendError",
        "jobBackendError",
        "internalError",
        "jobInternalError",
        "jobRateLimitExceeded",
        "tableUnavailable",
    };

    /// <summary>
    /// A separate group of reason strings, also case-insensitive, kept apart from the transient
    /// reasons above.
    /// </summary>
    private static readonly HashSet<string> JobProjectReasons = new(StringComparer.OrdinalIgnoreCase)
    {
        "accessNotConfigured",
        "billingNotEnabled",
    };

    /// <summary>
    /// Returns the text after the last '#'. With no '#', LastIndexOf gives -1, the start becomes 0
    /// and the whole string is returned: "a#b#c" gives "c", "abc" gives "abc".
    /// </summary>
    internal static string AfterLastHash(string info) => info[(info.LastIndexOf("#", StringComparison.Ordinal) + 1)..];

    /// <summary>
    /// Without a repository only the project is shown; otherwise only the repository's last '/'
    /// segment is shown, so "a/b/c" becomes "c" and a name with no '/' is kept whole.
    /// </summary>
    internal static string DescribeDataformFailure(GoogleBigQueryDataformFailure f) => f.Repository == null ? f.Project : $"{f.Project} repository {f.Repository[(f.Repository.LastIndexOf('/') + 1)..]}";

    internal sealed record DataformDiff(QueryRequest Query, List<object[]> Rows, HashFileInfo FileInfo, bool Carried,
        IReadOnlySet<string> Unconfirmed, IReadOnlySet<string> WithRepositories);

    /// <summary>
    /// Queries run one at a time in input order, limited to those RunsAsSqlQuery allows for the
    /// provider settings. A failure that is not degraded propagates and stops the remaining
    /// queries. When run is given, its Scope is used for the transformation, and failures can be
    /// wrapped per dataset.
    /// </summary>
    internal async Task RunQueriesFull(GoogleBigQueryProvider provider,
                                       IEnumerable<QueryRequest> queries,
                                       FullTypeFileManager fileManager,
                                       OutputWriterOptions options,
                                       LineageKeys? keys,
                                       DatasetRun? run = null,
                                       CancellationToken ct = default)
    {
        foreach (var query in queries.Where(x => RunsAsSqlQuery(x, provider.Settings)))
        {
            // Checked before each query, so no new query starts after cancellation.
            ct.ThrowIfCancellationRequested();

            // Every log written during this query carries its message type, source and key; the
            // scope ends with the loop iteration.
            using var _c = _logger.BeginScope(new Dictionary<string, object?>
            {
                { "MessageType", query.MessageType },
                { "Source", query.Source },
                { "QueryKey", query.Key },
            });

            try
            {
                // The same counter goes into both the writer options and the statistics writer.
                var statCounter = new PayloadCounter();
                var queryOptions = WithCounter(options, statCounter);
                var statWriter = new StatisticsWriter(statCounter, true);
                string query2;
                query2 = run == null ? provider.ProcessTransformation(query) : provider.ProcessTransformation(query, run.Scope);
                _logger.LogInformation("Data source {DataSource} - Query {MessageType} ({QueryKey}): {QueryText}", query.Identifier, query.MessageType, query.Key, QueryTextRedactor.Describe(query2, _sensitiveLogging.Enabled));

                // The query runs before any output writer exists, so a failure here leaves no file
                // writer to release.
                var results = await provider.RunQuery(query2, ct);

                var metadata = GetMetadataColumns(results);
                statWriter.AddQueryMetadata(metadata);

                // Worked out once from the result metadata and then applied to every row before it
                // is written.
                var datasetCount = DatasetCountColumn(provider, query, metadata);

                var info = FileInfoOf(fileManager, query);

                var fileWriter = OutputWriterFactory.CreateJsonLiteWriter(info, queryOptions);
                try
                {
                    await foreach (var row in EnumerateBigQueryResults(results, ct))
                    {
                        ApplyListedDatasetCount(provider, datasetCount, row);
                        // Lineage keys see the row only after the dataset count has been applied,
                        // and only when keys is not null.
                        keys?.Capture(row);

                        // Both writers receive the same array instance at the same time.
                        await Task.WhenAll(fileWriter.Write(row), statWriter.Write(row));
                    }
                }
                catch (Exception ex)
                {
                    // The failed writer is released with its output paths, and the exception is
                    // rethrown so the outer catch clauses can classify it.
                    await ReleaseFailedWriter(fileWriter, () => info.OutputPaths.Select(x => x.Item2), query, ex);

                    throw;
                }

                // Both writers are closed before diff counters and statistics are read.
                await Task.WhenAll(fileWriter.Close(), statWriter.Close());

                // Diff counters are added only when the factory returned a diff writer.
                if (fileWriter is JsonLiteDiffRowOutputWriter diffWriter)
                {
                    statWriter.AddDiffCounters(diffWriter.Counters);
                }

                var statistics = statWriter.Get(0);

                // The "g" format gives the general short TimeSpan form, such as "0:00:01.5".
                await LogIngestion(SeverityEnum.Information, IngestionLog.QueryCompleted(query.MessageType, query.Source, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g")));

                _logger.LogInformation("Data source {DataSource}: query finished {Database}, {MessageType}, {Count}, {Duration}", query.Identifier, query.Source, query.MessageType, statWriter.RowCount, (statistics.EndTime - statistics.StartTime).ToString("g"));

                // Every output path is reported with the Full data type.
                await Emit(new QueryResult(query.MessageType,
                                           info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(),
                                           statWriter.Get(0)),
                           run);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter rethrows a cancellation only when this token was cancelled; any other
                // OperationCanceledException falls through to the later clauses.
                throw;
            }
            catch (Exception ex) when (IsOptionalExpansionQuery(query.MessageType) && IsGracefulDegradeError(ex))
            {
                // A transient error gets the MissingUntilNextRun wording, since a full run has no
                // earlier output to keep; other errors get Empty. EmitEmptyFull then replaces the
                // query's output, and the loop continues.
                await WarnOptionalQueryDegraded(query, ex, IsTransientDegrade(ex) ? DegradeOutcome.MissingUntilNextRun : DegradeOutcome.Empty, run);

                await EmitEmptyFull(query, fileManager, options, run);
            }
            catch (Exception ex) when (run != null && !IsGlobalQueryFailure(ex, JobProjectOf(provider)))
            {
                // This clause is tested only after the optional-query clause. Wrapping keeps the
                // query with the error, and these failures skip the error log below.
                throw new DatasetReadException(query, ex);
            }
            catch (Exception ex)
            {
                // The query text is included only when sensitive logging is enabled. Rethrowing
                // ends the loop.
                await LogIngestion(SeverityEnum.Error, IngestionLog.QueryFailed(ex, query.MessageType, query.Source, query.Key, _sensitiveLogging.Enabled ? query.Query : null));

                throw;
            }
        }
    }

    // Maps a BigQuery field type name to its .NET type; any other name maps to object.
    private static Type GetBigQueryType(string type) => type?.ToLowerInvariant() switch
    {
        "string" => typeof(string),
        "int64" or "integer" => typeof(long),
        "float64" or "float" => typeof(double),
        "boolean" or "bool" => typeof(bool),
        "bytes" => typeof(byte[]),
        "date" => typeof(DateTime),
        "timestamp" => typeof(DateTime),
        "numeric" => typeof(decimal),
        "json" => typeof(string),
        _ => typeof(object),
    };

    /// <summary>
    /// One column per schema field, with its zero-based position as ColumnId and the raw BigQuery
    /// type name kept beside the mapped .NET type.
    /// </summary>
    private static IReadOnlyCollection<JsonMetadataColumn> GetMetadataColumns(BigQueryResults results) => results.Schema.Fields.Select((field, index) => new JsonMetadataColumn
    {
        ColumnId = index,
        ColumnName = field.Name,
        Type = GetBigQueryType(field.Type),
        DbDataTypeName = field.Type.ToString(),
    }).ToList();

    // Rows materialized one at a time in the client's native types.
    private static async IAsyncEnumerable<object[]> EnumerateBigQueryResults(BigQueryResults results,
                                                                             [EnumeratorCancellation] CancellationToken ct = default)
    {
        foreach (var row in results)
        {
            // Checked per row, so a long result stops between rows after cancellation.
            ct.ThrowIfCancellationRequested();

            // A fresh array is built for each row from that row's own field count, so one row's
            // array is never reused for the next.
            var entries = new object[row.Schema.Fields.Count];

            for (var i = 0; i < entries.Length; i++)
            {
                entries[i] = row[i];
            }

            yield return entries;
        }
    }
}
