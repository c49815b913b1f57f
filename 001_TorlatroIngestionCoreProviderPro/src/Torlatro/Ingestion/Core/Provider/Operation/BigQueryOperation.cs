using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Google;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Operation
{
    public sealed partial class BigQueryOperation : IIngestionOperation
    {
        internal const string DataformPatternProjectsSuffix = ".dataform-projects";
        private const string DependencyMessageType = "dependency";
        private const string ObjectKeySeparator = "|\\|";
        internal const string LineageRoleAdvice = "Grant roles/datalineage.viewer to the service account on each scanned project and enable the Data Lineage API (datalineage.googleapis.com) there; lineage is only recorded in projects where the API is enabled, and never retroactively.";
        internal const string LineageUnreachableAdvice = "datalineage.googleapis.com is not reachable from this host. If the host reaches Google APIs through Private Google Access / Private Service Connect, add a DNS record for datalineage.googleapis.com pointing at that endpoint (see the help article 'Enabling data lineage for Google BigQuery').";
        internal const string LineageLostMidPassAdvice = "The Data Lineage API answered earlier calls of this scan and then stopped answering, so this looks like an outage or a network interruption, not a configuration problem; the next scan tries again.";
        internal const string LineageConnectivityAdvice = "The calls failed inside the client before the Data Lineage API answered (a connection, proxy or TLS problem), so this is not about the API being disabled or a missing role.";
        internal const int LineageTopForeignProjects = 5;
        internal const string DataformRoleAdvice = "roles/dataform.viewer";
        internal const int MaxCarryGenerations = 3;
        internal const string CarryGenerationSuffix = ".carried";
        private const string DataformActionMessageType = "dataform_action";
        private const string BqmlModelMessageType = "bqml_model";
        internal const string BqmlModelsPermission = "bigquery.models.list";
        internal const string BqmlModelsRole = "roles/bigquery.metadataViewer";
        internal const int BqmlMaxAttempts = 3;
        internal const int MaxDatasetWarnings = 20;
        private const string DatasetKeySuffix = "|#|s";
        private const string ProjectMessageType = "project";
        private const string ProjectKeySuffix = "|#|p";
        private const string DatasetCountField = "dataset_count";

        internal TimeSpan BqmlRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        internal Action<string, string> CopyFile { get; set; } = (from, to) => File.Copy(from, to, true);

        private BigQueryOperation.DegradeSummary _degraded = new DegradeSummary();
        private readonly object _degradedLock = new object();
        private readonly SemaphoreSlim _logGate = new SemaphoreSlim(1, 1);
        private readonly object _fileManagerLock = new object();

        private OperationProgressWriter _progressWriter;
        private readonly ILogger<BigQueryOperation> _logger;
        private readonly ProviderFactory _providerFactory;
        private readonly SensitiveLoggingOptions _sensitiveLogging;
        private readonly IOperationConfigurationProvider _configurationProvider;

        public BigQueryOperation(ILogger<BigQueryOperation> logger, IOperationConfigurationProvider config, ProviderFactory providerFactory, SensitiveLoggingOptions sensitiveLogging)
        {
            _logger = logger;
            _providerFactory = providerFactory;
            _configurationProvider = config;
            _sensitiveLogging = sensitiveLogging;
        }

        public async Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter)
        {
            _progressWriter = progressWriter;
            try
            {
                if (!SupportedFormats.Contains(input.Format.Name))
                {
                    _logger.LogError("{DataSource}: Format '{Format}' is not supported", input.Identifier, input.Format.Name);
                    throw new IngestionException($"Format '{input.Format.Name}' is not supported");
                }

                var provider = _providerFactory.CreateProvider<GoogleBigQueryProvider>(input.ProviderKey,
                    new ProviderOptions(_progressWriter.Logger)
                    {
                        OptionsProperties = input.ConnectionOptions,
                        DefaultOptionsProperties = input.DefaultConnectionOptions,
                        SettingsProperties = input.Settings,
                        DefaultSettingsProperties = input.DefaultSettings
                    });

                var options = new OutputWriterOptions()
                {
                    BatchSize = provider.Settings.BatchSize,
                    CompressionType = _configurationProvider.CompressionType,
                    ConvertBooleanToNumeric = provider.Settings.ConvertBooleanToNumeric,
                };

                // Surface each query retry the provider goes through as a warning in the ingestion log.
                provider.QueryRetrying = (attempt, delay, e) => _ = LogIngestion(
                    SeverityEnum.Warning,
                    IngestionLog.Info(describeQueryRetry("BigQuery", attempt, delay, e), "Google BigQuery"));

                await provider.Open();

                // Say a project fell back to the connection's default, so a wrong-project account is noticed.
                string fallbackNote = provider.DescribeDefaultProjectFallback();
                if (fallbackNote != null)
                {
                    await LogIngestion(SeverityEnum.Information,
                        IngestionLog.Info(fallbackNote, "Google BigQuery"));
                }

                // Say once, at the start, when the configured Dataform projects go unused.
                string dataformNote = DescribeDataformProjectsUnused(provider.Settings);
                if (dataformNote != null)
                {
                    await LogIngestion(SeverityEnum.Warning,
                        IngestionLog.Error(dataformNote, "Google BigQuery"));
                }

                // This is set before the datasets are resolved, so the provider already knows
                // whether Dataform objects are needed.
                provider.DataformQueryRegistered = input.Queries.Any(q => IsDataformActionMessageType(q.MessageType));

                var datasets = await provider.GetDatasetsToBeProcessed();

                // Say what the scan resolved, so an empty or unexpected result is diagnosable.
                foreach (string note in provider.DescribeResolvedProjects())
                {
                    await LogIngestion(SeverityEnum.Information,
                        IngestionLog.Info(note, "Google BigQuery"));
                }
                foreach (string warning in provider.DescribeUnreadableProjects())
                {
                    _logger.LogWarning("Data source {DataSource}: {Warning}", input.Identifier, warning);
                    await LogIngestion(SeverityEnum.Warning,
                        IngestionLog.Error(warning, "Google BigQuery"));
                }
                foreach (string note in provider.DescribeRegions())
                {
                    await LogIngestion(SeverityEnum.Information,
                        IngestionLog.Info(note, "Google BigQuery"));
                }
                foreach (string warning in provider.DescribeUnreadableRegions())
                {
                    _logger.LogWarning("Data source {DataSource}: {Warning}", input.Identifier, warning);
                    await LogIngestion(SeverityEnum.Warning,
                        IngestionLog.Error(warning, "Google BigQuery"));
                }


                // With a lookup keyed by Source, queries[dataset] gives an empty sequence for a
                // dataset that has no queries, instead of throwing.
                var queries = datasets
                    .SelectMany(d => input.Queries.OrderBy(x => x.ProcessingOrder).Select(x => new QueryRequest(input, x, d)))
                    .ToLookup(x => x.Source);


                if (input.Format == IngestionFormatType.Diff)
                {
                    // One run covers every dataset, so the degrade summary is emitted once around the
                    // whole run, with the number of datasets on this run as its denominator.
                    await RunWithDegradeSummary(datasets.Count, () => RunDiff(provider, queries, input, options));
                }
                else if (input.Format == IngestionFormatType.Full)
                {
                    await RunWithDegradeSummary(datasets.Count, () => RunFull(provider, queries, input, options));
                }

                provider.Close();
            }
            finally
            {
                // The channel is completed even when the run throws, so the consumer reading
                // results stops waiting.
                _progressWriter.Channel.Writer.Complete();
            }
        }

        internal async Task RunDiff(GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries, IIngestionOperationInput input, OutputWriterOptions options)
        {
            var diffTypeFileManager = new DiffTypeFileManager(_configurationProvider, input);
            var keys = new LineageKeys();

            var datasets = await provider.GetDatasetsToBeProcessed();

            // The deleted-path baseline is read before any of this run's files exist, so the guards
            // compare it against the projects and datasets this run still resolves.
            var baseline = diffTypeFileManager.GetDeletedInfo();
            // Throwing here, before any dataset is scanned, keeps the stored baseline intact,
            // because the info files are only updated by the confirm action at the end.
            GuardProjectsNoLongerListed(provider, queries, baseline);

            // Ask the datasets of the baseline themselves whether they are gone.
            await GuardDatasetsNotConfirmedGone(provider, baseline);

            // Warn when the first dataset, under which lineage edges and Dataform models are kept, changed.
            foreach (string relocation in DescribeFirstScopeRekeyed(datasets, baseline, provider.Settings.ScanLineage))
            {
                _logger.LogWarning("Data source {DataSource}: {Warning}", input.Identifier, relocation);
                await LogIngestion(SeverityEnum.Warning,
                    IngestionLog.Error(relocation, "Google BigQuery"));
            }

            await ScanDatasets(datasets, provider.Settings.ParallelDatasets,
                (dataset, ct) => ScanDatasetDiff(provider, dataset, queries[dataset], diffTypeFileManager, options, ct), keys);

            if (provider.Settings.ScanLineage)
            {
                // Prepared before the lineage edges, so their job lookup covers this run's models.
                var dataform = await PrepareDataformDiff(provider, queries, diffTypeFileManager, keys);
                await EmitLineageDiff(provider, queries, diffTypeFileManager, options, keys, dataform?.Rows);
                await WriteDataformDiff(provider, dataform, options);
            }

            // This is read again after the scans, so it now holds this run's deleted paths rather
            // than the baseline read earlier.
            var deletedInfos = diffTypeFileManager.GetDeletedInfo();
            foreach (var info in deletedInfos)
            {
                // Closing a writer built from the info file is what finalizes that file's diff
                // output, before its deleted paths are reported.
                await OutputWriterFactory.CreateJsonLiteDiffWriter(info, options).Close();

                // Reconstruct the deleted objects from the captured info file and emit a
                // Deleted result per message type.
                string messageType = AfterLastHash(info.Key);
                // The message type is matched case-insensitively. When no registered query has
                // that type, its deleted paths are not reported.
                var query = queries.SelectMany(x => x).FirstOrDefault(x =>
                    x.MessageType.Equals(messageType, StringComparison.OrdinalIgnoreCase));
                if (query != null)
                {
                    var deleted = info.DiffDeletedPaths.Select(x => (Index: x.Item1, Path: x.Item2, Status: IngestionDataType.Deleted));
                    // A diff run scans no database rows.
                    await _progressWriter.Channel.Writer.WriteAsync(new QueryResult(query.MessageType, deleted.ToList(), QueryStatistics.NoRowsScanned));
                }
            }

            // The info files become the new baseline only once the run is confirmed. A run that
            // fails or is rejected leaves the previous baseline in place for the next scan.
            _progressWriter.AddConfirmAction(() => diffTypeFileManager.UpdateInfoFiles());
        }

        /// <summary>
        /// Stops an incremental scan when a project that the previous scan covered is no longer listed
        /// or readable, or when a Dataform project named by the previous scan is no longer listed,
        /// rather than letting its baseline rows be swept away as Deleted.
        /// </summary>
        internal static void GuardProjectsNoLongerListed(GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries, IReadOnlyCollection<HashFileInfo> baseline)
        {
            // An empty baseline yields no previous projects, so a first incremental run passes
            // both checks.
            var previousProjects = baseline.Select(i => ProjectOfBaselineKey(i.Key)).OfType<string>().ToList();
            // The listing check runs before the readability check, so a project that is gone is
            // reported as no longer listed rather than as unreadable.
            var missing = provider.ProjectsNoLongerListed(previousProjects);
            if (missing.Count > 0)
            {
                throw new InvalidOperationException(provider.DescribeNoLongerListed("Projects", missing, "every object scanned"));
            }

            var unreadable = provider.ProjectsNoLongerReadable(previousProjects);
            if (unreadable.Count > 0)
            {
                throw new InvalidOperationException(provider.DescribeNoLongerReadable(unreadable));
            }

            // The same check for the Dataform projects, skipped unless lineage is scanned and a Dataform
            // query is registered.
            if (!provider.Settings.ScanLineage || queries.SelectMany(x => x).All(q => !IsDataformActionMessageType(q.MessageType)))
            {
                return;
            }

            // Only the first Dataform baseline entry's output path is used, because the regex
            // record is written next to that output.
            var (dataformProjects, patternsUnavailable) = ReadDataformPatternProjects(
                baseline.FirstOrDefault(i => IsDataformActionMessageType(MessageTypeOfBaselineKey(i.Key)))?.LastOutputPath);
            // An unreadable record only stops the scan when regex patterns are configured. With
            // plain project names there is nothing to resolve.
            if (patternsUnavailable != null && provider.HasDataformProjectPatterns)
            {
                // Without the previous scan's record of the regex projects, a project dropped from the
                // listing cannot be told apart.
                throw new InvalidOperationException(
                    "Dataform: the previous scan's record of its 'DataformProjects' regex projects could " +
                    $"not be read ({patternsUnavailable}), so this incremental scan cannot tell whether " +
                    "one of them is no longer listed by projects.list. Restart the data source (a restart " +
                    "clears the diff baseline and the record) to rebuild it.");
            }

            var dataformMissing = provider.DataformProjectsNoLongerListed(dataformProjects);
            if (dataformMissing.Count > 0)
            {
                throw new InvalidOperationException(provider.DescribeNoLongerListed("DataformProjects", dataformMissing, "the Dataform models read"));
            }
        }

        /// <summary>
        /// Stops an incremental scan when datasets of the baseline are not confirmed gone, rather than
        /// sweeping their baseline rows away as Deleted.
        /// </summary>
        internal static async Task GuardDatasetsNotConfirmedGone(
            GoogleBigQueryProvider provider, IReadOnlyCollection<HashFileInfo> baseline)
        {
            // Distinct with ordinal comparison asks about each dataset once, even when it carries
            // several message types.
            var previousSources = baseline.Select(i => SourceOfBaselineKey(i.Key)).Distinct(StringComparer.Ordinal).ToList();
            var gone = await provider.DatasetsNotConfirmedGone(previousSources, default);
            if (gone.Count > 0)
            {
                throw new InvalidOperationException(provider.DescribeNotConfirmedGone(gone));
            }
        }

        /// <summary>
        /// The project a diff baseline key points at: the part of the object before its last '.'.
        /// Null when the object carries no project.
        /// </summary>
        internal static string ProjectOfBaselineKey(string key)
        {
            // Example: "p1.sales#table" is cut at its last '#' to "p1.sales", and then at its last
            // '.' to the project "p1". A project id that holds dots keeps them, because only the
            // last '.' splits, so "a.b.ds#x" gives "a.b". A '#' at index 0 counts as no '#'.
            var hash = key.LastIndexOf('#');
            var tldt = hash > 0 ? key.Substring(0, hash) : key;
            var dot = tldt.LastIndexOf('.');
            // A key without a '.' after index 0, such as "sales#table", yields null, and the
            // OfType<string> filter in the guard then drops it.
            return dot > 0 ? tldt.Substring(0, dot) : null;
        }

        /// <summary>
        /// Writer baseline key deconstruction: the message type is everything after the last '#'.
        /// </summary>
        private static string MessageTypeOfBaselineKey(string key) => key.Substring(key.LastIndexOf('#') + 1);

        /// <summary>
        /// The scanned value a baseline key was read under, for matching baseline entries to the datasets
        /// a run still covers.
        /// </summary>
        private static string SourceOfBaselineKey(string key)
        {
            var hash = key.LastIndexOf('#');
            // Example: "p1.sales#dependency" gives "p1.sales", the same form as the dataset names
            // the provider resolves, so the two can be compared.
            return hash > 0 ? key.Substring(0, hash) : key;
        }

        /// <summary>
        /// Warnings for the lineage edges and Dataform models whose baseline was kept under a first
        /// dataset other than this run's first one; empty when lineage is not scanned or nothing moved.
        /// </summary>
        internal static IReadOnlyList<string> DescribeFirstScopeRekeyed(
            IReadOnlyList<string> datasets, IReadOnlyCollection<HashFileInfo> baseline, bool scanLineage)
        {
            // With no datasets there is no first scope to compare against, so no warning is
            // raised.
            if (!scanLineage || datasets.Count == 0)
            {
                return Array.Empty<string>();
            }
            string first = datasets[0];
            var note = new List<string>();
            foreach (
                var (what, isType) in new (string What, Func<string, bool> IsType)[]
                {
                    ("lineage edges (dependency)", IsDependencyMessageType),
                    ("Dataform models (dataform_action)", IsDataformActionMessageType),
                })
            {
                // The sort only makes the listed old scopes come out in a stable order in the
                // message.
                var previous = baseline
                    .Where(i => isType(MessageTypeOfBaselineKey(i.Key)))
                    .Select(i => SourceOfBaselineKey(i.Key))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();
                // No warning is raised while any previous scope still equals this run's first
                // dataset.
                if (previous.Count > 0 && !previous.Contains(first, StringComparer.Ordinal))
                {
                    note.Add(
                        $"The first scope of this data source changed from '{string.Join("', '", previous)}' to " +
                        $"'{first}'. The {what} of " +
                        "the whole data source are kept under its first 'project.dataset', so this scan removes them under the old scope and adds them again under the new one, without the " +
                        "descriptions, owners and classifications set on them. This happens when a project or dataset that sorts first joins the scan, for example a new project matching a " +
                        "'regex:' entry. Before restarting, compare the 'Projects' resolved line of this scan with the previous scan's: a restart clears the " +
                        "diff baseline, and with it the check that stops a scan when a project is no longer listed. If the " +
                        "resolved projects are the expected ones, make the next scan after such a change a restart (a full re-ingestion) rather than a normal run.");
                }
            }
            return note;
        }

        /// <summary>
        /// The regex resolution the previous scan recorded next to its output, and null as the reason
        /// when it was read or nothing was recorded; otherwise the reason it could not be read.
        /// </summary>
        internal static (IReadOnlyList<string> Projects, string Unavailable) ReadDataformPatternProjects(string previousOutputPath)
        {
            // With no previous output there is nothing to compare against, so this returns no
            // projects and no reason. The guard then has nothing to stop on.
            if (string.IsNullOrEmpty(previousOutputPath))
            {
                return (Array.Empty<string>(), null);
            }
            var path = previousOutputPath + DataformPatternProjectsSuffix;
            try
            {
                // A missing file is treated as "nothing recorded", not as unreadable. Only a file
                // that exists but cannot be parsed blocks the scan.
                if (!File.Exists(path))
                {
                    return (Array.Empty<string>(), null);
                }
                var list = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path));
                // Empty text, or the JSON literal null, deserializes to null and is reported as an
                // empty file. Blank entries are dropped, so they never count as a project that
                // went missing.
                return list == null ? (Array.Empty<string>(), "the file is empty") : (list.Where(p => !string.IsNullOrWhiteSpace(p)).ToList(), null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only I/O, access and JSON errors become a reason. Any other exception
                // propagates.
                return (Array.Empty<string>(), e is JsonException ? "the file is not valid JSON" : $"{e.GetType().Name}: {e.Message}");
            }
        }

        private void RecordDataformPatternProjects(HashFileInfo info, IReadOnlyList<string> projects)
        {
            // Null means there is nothing to record, and the previous record is left as it stands.
            if (projects == null)
            {
                return;
            }
            // The record sits next to the output file under a fixed suffix, so the next
            // incremental scan can find it from the baseline's LastOutputPath.
            var path = info.OutputPath + DataformPatternProjectsSuffix;
            var tempPath = path + ".tmp";
            try
            {
                // Writing to a temp file and then moving it over the target means a reader sees
                // either the old record or the whole new one, never a half-written file.
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(projects));
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A leftover temp file is only removed on a best-effort basis, so a failed delete
                // is logged at debug level and the original write failure is still reported.
                try { File.Delete(tempPath); } catch (Exception de) when (de is IOException or UnauthorizedAccessException) { _logger.LogDebug(de, "Could not remove {Temp}", tempPath); }
                _logger.LogWarning(e, "Could not record the Dataform regex projects of {Output}", info.OutputPath);
            }
        }

        /// <summary>
        /// The settings gate of <paramref name="messageType"/>, matched on the whole name or on a
        /// '_'-separated suffix. Null for a query without a gate.
        /// </summary>
        private static Func<GoogleBigQueryProviderSettings, bool> FindGate(string messageType)
        {
            // The first entry in GatedQueries that matches wins, so the order of that list decides
            // between overlapping suffixes.
            foreach (var (suffix, gate) in GatedQueries)
            {
                // Example: "x_views" matches the suffix "views" through the '_' boundary, while
                // "xviews" does not.
                if (messageType.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                    || messageType.EndsWith("_" + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return gate;
                }
            }
            return null;
        }

        private static bool QueryEnabled(string messageType, GoogleBigQueryProviderSettings settings)
        {
            var gate = FindGate(messageType);
            // A query with no gate always runs. A gated query runs only when its setting is on.
            return gate == null || gate(settings);
        }

        /// <summary>
        /// The gated queries are the optional ones. Any query that has a gate counts as an optional
        /// expansion.
        /// </summary>
        private static bool IsOptionalExpansionQuery(string messageType) => FindGate(messageType) != null;

        /// <summary>
        /// Whether this query runs as SQL on a scan: it is not blank, not a bqml model query (those are
        /// listed by a REST call) and its settings gate, if any, is on.
        /// </summary>
        internal static bool RunsAsSqlQuery(QueryRequest query, GoogleBigQueryProviderSettings settings)
        {
            // Blank query text is skipped rather than sent as SQL.
            return !string.IsNullOrWhiteSpace(query.Query)
                && !IsBqmlModelMessageType(query.MessageType)
                && QueryEnabled(query.MessageType, settings);
        }

        /// <summary>
        /// Whether a failure should be recorded as omitted rather than break the whole scan: the first
        /// Google API error in the exception chain decides, and a syntax error never degrades.
        /// </summary>
        private static bool IsGracefulDegradeError(Exception e)
        {
            // Only the first Google API error in the inner-exception chain is examined. A chain
            // that holds none never degrades, and the exception breaks the scan.
            for (Exception cur = e; cur != null; cur = cur.InnerException)
            {
                if (cur is GoogleApiException ge)
                {
                    // A malformed query is a bug in the query itself and must still surface.
                    return !(ge.Message ?? string.Empty).Contains("Syntax error", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
    }
}
