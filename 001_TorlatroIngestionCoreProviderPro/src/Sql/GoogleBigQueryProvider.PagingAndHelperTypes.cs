/*
 * Provides the BigQuery provider's paging and helper pieces. There is a paged JSON reader built on
 * a retrying GET, BQML model collection through a replaceable model source, and the bookkeeping
 * types that lineage and Dataform scans fill in. ReadPages calls GetJson once per page. GetJson
 * turns each failed response into a DataformHttpException, whose Retryable flag decides whether it
 * waits and tries again. During a lineage scan, LineageBreakdown and LineageProgressReporter are
 * fed link by link, then turned into per-project summaries, foreign-project tallies and progress
 * reports, while DataformListing and CompilationSearch keep what repository and compilation
 * listings returned.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    using System.Diagnostics;
    using System.Net;
    using System.Text.RegularExpressions;
    using Torlatro.Ingestion.Core.Provider.Providers.Common;
    using Torlatro.Ingestion.Shared;
    using Torlatro.Ingestion.Shared.Security;
    using Google.Api.Gax;
    using Google.Api.Gax.Grpc;
    using Google.Cloud.BigQuery.V2;
    using Google.Cloud.DataCatalog.Lineage.V1;
    using global::Grpc.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public sealed partial class GoogleBigQueryProvider : IProvider
    {
        /// <summary>
        /// Reads every page of a JSON listing, up to <paramref name="maxPages"/>. The flag is
        /// set when the page limit cut the listing short.
        /// </summary>
        private async Task<(List<JObject> Items, bool Truncated)> ReadPages(
            HttpClient http,
            string url,
            string arrayName,
            int maxPages,
            Func<IReadOnlyList<JObject>, bool>? stop,
            CancellationToken ct,
            Action<JObject>? onPage = null)
        {
            // items collects every page in order. The guard watches the item count and next-page
            // token of each page, and its verdict decides whether reading goes on.
            var items = new List<JObject>();
            var guard = new PaginationGuard(url, url, null, false);
            string? pageToken = null;
            while (true)
            {
                // The token is joined with "&", so url must already carry a query string. The
                // token is escaped because it is opaque text from the API.
                var pageUrl = pageToken == null ? url : url + "&pageToken=" + Uri.EscapeDataString(pageToken);
                var page = await GetJson(http, pageUrl, ct);
                onPage?.Invoke(page);
                // A missing or non-array property counts as an empty page, and entries that are
                // not JSON objects are dropped before stop sees them or they are stored.
                var pageItems = (page[arrayName] as JArray ?? new JArray()).OfType<JObject>().ToList();
                items.AddRange(pageItems);
                // stop sees only the current page's items, not the running list. Stopping this way
                // reports Truncated as false, because the listing was not cut by the page limit.
                if (stop?.Invoke(pageItems) ?? false)
                {
                    return (items, false);
                }

                // An absent token casts to null and is handed to the guard like any other value.
                pageToken = (string?)page["nextPageToken"];
                // Repeated aborts with a retryable paging error. Continue reads on unless the
                // guard's page number has passed maxPages, which returns what was read with
                // Truncated true. Any other verdict ends the listing normally.
                switch (guard.Next(pageItems.Count, pageToken))
                {
                    case PageVerdict.Repeated:
                        throw DataformHttpException.Paging(url, "the API sent the same nextPageToken twice, stopped reading");
                    case PageVerdict.Continue:
                        if (guard.PageNumber > maxPages)
                        {
                            return (items, true);
                        }

                        break;
                    default:
                        return (items, false);
                }
            }
        }

        /// <summary>
        /// One JSON GET, tried up to three times when the failure is retryable, with the wait
        /// doubling after each attempt.
        /// </summary>
        private async Task<JObject> GetJson(HttpClient http, string url, CancellationToken ct)
        {
            // attempt counts from 1. The loop has no exit condition and leaves only by returning a
            // parsed body or throwing.
            for (var attempt = 1; ; attempt++)
            {
                // Each response is disposed at the end of its own iteration, so a retry does not
                // hold the previous attempt's response open.
                using var response = await http.GetAsync(url, ct);
                // The body is read before the status check so that a failure can quote the API's
                // error text.
                var body = await response.Content.ReadAsStringAsync(ct);
                if (response.IsSuccessStatusCode)
                {
                    return JObject.Parse(body);
                }

                var failure = DataformHttpException.From(response.StatusCode, url, body);
                // Non-retryable failures throw at once. Retryable ones throw only after
                // DataformMaxAttempts attempts.
                if (!failure.Retryable || attempt >= DataformMaxAttempts)
                {
                    throw failure;
                }

                // The wait is DataformRetryDelay shifted left by attempt − 1 ticks, so it doubles
                // each time: with a one-second base the waits would be 1 s, then 2 s. Cancelling
                // during the wait ends the loop with the token's exception.
                await Task.Delay(TimeSpan.FromTicks(DataformRetryDelay.Ticks << (attempt - 1)), ct);
            }
        }

        /// <summary>
        /// When set, this source replaces the client-backed one in CollectBqmlModels.
        /// </summary>
        internal IBigQueryModelSource? ModelSource { get; set; }

        public Task<List<object[]>> GetBqmlModels(CancellationToken ct = default)
            => CollectBqmlModels(_project, _datasetName, ct);

        public Task<List<object[]>> GetBqmlModels(string scope, CancellationToken ct)
        {
            // SplitScope turns the scope into a project and dataset that override the provider's
            // own _project and _datasetName.
            var (project, dataset) = SplitScope(scope);
            return CollectBqmlModels(project, dataset, ct);
        }

        private Task<List<object[]>> CollectBqmlModels(string project, string dataset, CancellationToken ct)
        {
            // When no source is set, a client-backed one is built on every call. With no client, a
            // NullReferenceException is thrown before any model is read.
            var source = ModelSource
                ?? new ClientBigQueryModelSource(_client ?? throw new NullReferenceException("Google BigQuery client is null"));
            return GoogleBigQueryModels.Collect(source, project, dataset, ct);
        }

        /// <summary>
        /// Each call creates a new HttpClient around a lenient SSRF-guarded handler. The timeout
        /// covers one request, so each retry in GetJson gets the full time again.
        /// </summary>
        internal static HttpClient CreateDataformClient()
            => new(SsrfGuardedHttpHandler.CreateLenient()) { Timeout = ProviderHttpTimeouts.PerAttempt };

        /// <summary>
        /// A bounded wait for the lineage calls, which have no deadline by default.
        /// </summary>
        private static readonly CallSettings LineageCallSettings =
            CallSettings.FromExpiration(Expiration.FromTimeout(TimeSpan.FromMinutes(2)));

        /// <summary>
        /// First wait after a <c>RESOURCE_EXHAUSTED</c> from the lineage API.
        /// </summary>
        private static readonly TimeSpan LineageQuotaInitialDelay = TimeSpan.FromSeconds(5);

        private static readonly TimeSpan LineageQuotaMaxDelay = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Time between progress reports while the next step of probes has not been reached.
        /// </summary>
        internal static readonly TimeSpan LineageProgressInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Where lineage is served.
        /// </summary>
        private static readonly Uri LineageEndpoint = new("https://datalineage.googleapis.com/");

        private static readonly string[] KnownStudioAssetTypes = ["sql", "notebook"];

        /// <summary>
        /// The table an <c>INSERT</c> or <c>MERGE</c> statement writes into.
        /// </summary>
        private static readonly Regex WrittenTable = new(
            @"\b(?:INSERT\s+(?:INTO\s+)?|MERGE\s+(?:INTO\s+)?)`([^`]+)`",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

        /// <summary>
        /// The compilation-result actions that no relation links to.
        /// </summary>
        private static readonly string[] NonRelationActionTypes =
            ["assertion", "operations", "declaration", "notebook", "dataPreparation", "bigqueryUnitTest"];

        /// <summary>
        /// One pass over the links: each link, kept edge and orphan is counted once overall
        /// and filed under every project it touches.
        /// </summary>
        private sealed class LineageBreakdown
        {
            /// <summary>
            /// Copied once in the constructor. ForeignProjects uses it to flag foreign projects
            /// that were in fact scanned.
            /// </summary>
            private readonly HashSet<string> _scannedProjects;
            /// <summary>
            /// Seeded with every scanned project so each gets a summary even with no links. For
            /// adds other projects lazily, so unscanned projects touched by a kept edge also appear
            /// in Summaries.
            /// </summary>
            private readonly Dictionary<string, ProjectStats> _projects = new(StringComparer.Ordinal);
            /// <summary>
            /// Maps a foreign project to the distinct dropped links that touch it.
            /// </summary>
            private readonly Dictionary<string, HashSet<(string Source, string Target)>> _foreignLinks = new(StringComparer.Ordinal);
            /// <summary>
            /// These three global sets hold (source, target) pairs, so a pair reported several
            /// times, or under several projects, counts once in the totals.
            /// </summary>
            private readonly HashSet<(string, string)> _kept = [];
            private readonly HashSet<(string, string)> _links = [];
            private readonly HashSet<(string, string)> _orphans = [];

            public LineageBreakdown(IEnumerable<string> scannedProjects)
            {
                // The names are copied into a set with ordinal equality, so duplicates collapse
                // and later changes to the caller's sequence have no effect.
                _scannedProjects = [.. scannedProjects];
                foreach (var project in _scannedProjects)
                {
                    _projects[project] = new ProjectStats();
                }
            }

            public ProjectStats For(string project)
            {
                // Unknown projects get fresh, zeroed stats, which are stored so that later calls
                // add to the same object.
                if (!_projects.TryGetValue(project, out var stats))
                {
                    stats = new ProjectStats();
                    _projects[project] = stats;
                }

                return stats;
            }

            /// <summary>
            /// The totals for the log line.
            /// </summary>
            public int TableEdges => _kept.Count;

            public int TableLinks => _links.Count;

            public int DroppedLinks => _orphans.Count;

            public void Link(ProjectStats stats, string sourceFqn, string targetFqn)
            {
                // The link is filed under the given project and in the global set. Both are sets,
                // so the same pair is counted once in each.
                stats.Links.Add((sourceFqn, targetFqn));
                _links.Add((sourceFqn, targetFqn));
            }

            public void Kept(string sourceFqn, string targetFqn)
            {
                var edge = (sourceFqn, targetFqn);
                _kept.Add(edge);

                // One edge, under each project it touches.
                foreach (var fqn in new[] { sourceFqn, targetFqn })
                {
                    // The prefix is cut off without a check, so both names must start with
                    // LineageFqnPrefix. An end whose project cannot be read is filed nowhere. An
                    // edge with both ends in one project lands there once, because Edges is a set.
                    if (ProjectFromFqnBody(fqn[LineageFqnPrefix.Length..]) is { } project)
                    {
                        For(project).Edges.Add(edge);
                    }
                }
            }

            /// <summary>
            /// A link with at least one end the scan could not list.
            /// </summary>
            public void Orphan(
                ProjectStats stats,
                string sourceFqn,
                bool sourceScanned,
                string targetFqn,
                bool targetScanned)
            {
                var edge = (sourceFqn, targetFqn);
                stats.Orphans.Add(edge);
                _orphans.Add(edge);

                // Only ends that were not scanned are filed as foreign. If both ends are unscanned
                // and in the same project, the edge still counts once there, because links is a
                // set.
                foreach (var (fqn, scanned) in new[] { (sourceFqn, sourceScanned), (targetFqn, targetScanned) })
                {
                    if (!scanned)
                    {
                        var (bound, project) = Foreign(fqn);
                        // Foreign is an ordinal sorted set, so the sample in Summaries is the
                        // first LineageForeignSampleCount names in ordinal order, not the first
                        // ones seen.
                        stats.Foreign.Add(bound);
                        if (!_foreignLinks.TryGetValue(project, out var links))
                        {
                            links = [];
                            _foreignLinks[project] = links;
                        }

                        links.Add(edge);
                    }
                }
            }

            /// <summary>
            /// Projects come out in ordinal name order. Links, Edges and Orphans are reported as
            /// counts of distinct pairs.
            /// </summary>
            public IReadOnlyList<GoogleBigQueryLineageProjectSummary> Summaries()
                => _projects.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => new GoogleBigQueryLineageProjectSummary(
                        p.Key,
                        p.Value.Tables,
                        p.Value.FailedTables,
                        p.Value.Links.Count,
                        p.Value.Edges.Count,
                        p.Value.Orphans.Count,
                        [.. p.Value.Foreign.Take(LineageForeignSampleCount)]))
                    .ToList();

            /// <summary>
            /// The flag is true when a project named as a foreign end is also among the scanned
            /// ones. The list is sorted with the most dropped links first and ties broken by
            /// ordinal name.
            /// </summary>
            public IReadOnlyList<GoogleBigQueryLineageForeignProject> ForeignProjects()
                => _foreignLinks
                    .Select(p => new GoogleBigQueryLineageForeignProject(
                        p.Key, p.Value.Count, _scannedProjects.Contains(p.Key)))
                    .OrderByDescending(p => p.DroppedLinks)
                    .ThenBy(p => p.Project, StringComparer.Ordinal)
                    .ToList();

            /// <summary>
            /// The bounded FQN and the project it belongs to. Without the lineage prefix, the
            /// text up to its first colon stands for the project.
            /// </summary>
            private static (string Bound, string Project) Foreign(string fqn)
            {
                if (fqn.StartsWith(LineageFqnPrefix, StringComparison.Ordinal))
                {
                    var body = fqn[LineageFqnPrefix.Length..];
                    // When the body yields no project, the whole body stands in for it.
                    return (Bound(body), ProjectFromFqnBody(body) ?? body);
                }

                var colon = fqn.IndexOf(':');
                // For example, "abc:t" gives "abc:", colon included. A name with no colon, or one
                // that starts with a colon, is its own project.
                return (Bound(fqn), colon > 0 ? fqn[..(colon + 1)] : fqn);
            }

            private static string Bound(string text)
                => text.Length <= 200 ? text : text[..200] + "...";

            public sealed class ProjectStats
            {
                public int Tables { get; set; }

                public int FailedTables { get; set; }

                public HashSet<(string, string)> Edges { get; } = [];

                public HashSet<(string, string)> Links { get; } = [];

                public HashSet<(string, string)> Orphans { get; } = [];

                public SortedSet<string> Foreign { get; } = new(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Sends lineage progress every <see cref="LineageProgressStepPercent"/> percent of the
        /// probes and on a clock between them.
        /// </summary>
        private sealed class LineageProgressReporter
        {
            private readonly int _total;
            private readonly IReadOnlyDictionary<string, string> _fqnToObjectKey;
            private readonly LineageQuotaGate _quota;
            private readonly Stopwatch _stopwatch;
            private readonly Func<GoogleBigQueryLineageProgress, Task>? _report;
            private readonly TimeSpan _interval;
            private readonly object _gate = new();
            private readonly HashSet<(string, string)> _edges = [];
            private readonly int _step;
            /// <summary>
            /// Set to 1 while a report is being sent. It is checked outside the lock, so it is
            /// changed only with Interlocked and Volatile.
            /// </summary>
            private int _reporting;
            /// <summary>
            /// _probed, _nextStep, _nextTime and _edges change only while _gate is held.
            /// </summary>
            private int _probed;
            private int _nextStep;
            private TimeSpan _nextTime;

            public LineageProgressReporter(
                int total,
                IReadOnlyDictionary<string, string> fqnToObjectKey,
                LineageQuotaGate quota,
                Stopwatch stopwatch,
                Func<GoogleBigQueryLineageProgress, Task>? report,
                TimeSpan interval)
            {
                _total = total;
                _fqnToObjectKey = fqnToObjectKey;
                _quota = quota;
                _stopwatch = stopwatch;
                _report = report;
                _interval = interval;
                // With a step percent of 10 and 250 probes, ceil(25.0) = 25, so reports fall at
                // 25, 50 and so on. With 3 probes, ceil(0.3) = 1. With 0 probes, Math.Max still
                // gives 1.
                _step = Math.Max(1, (int)Math.Ceiling(total * LineageProgressStepPercent / 100.0));
                _nextStep = _step;
                _nextTime = interval;
            }

            public async Task Probed(IReadOnlyList<Link> links)
            {
                // Without a callback nothing is counted, so _probed and _edges stay untouched.
                if (_report == null)
                {
                    return;
                }

                GoogleBigQueryLineageProgress? report = null;
                lock (_gate)
                {
                    _probed++;
                    // Self-links are skipped. A pair counts only when both ends resolve to object
                    // keys, and _edges keeps distinct pairs, so one pair found by several probes
                    // counts once.
                    foreach (var link in links)
                    {
                        if (link.Source.FullyQualifiedName == link.Target.FullyQualifiedName)
                        {
                            continue;
                        }

                        if (GoogleBigQueryProvider.TryResolveFqn(_fqnToObjectKey, link.Source.FullyQualifiedName, out var source)
                            && GoogleBigQueryProvider.TryResolveFqn(_fqnToObjectKey, link.Target.FullyQualifiedName, out var target))
                        {
                            _edges.Add((source, target));
                        }
                    }

                    var now = _stopwatch.Elapsed;
                    // No report is built for the final probe, where _probed equals _total. Before
                    // that, reaching the step threshold or passing the clock deadline triggers
                    // one.
                    if (_probed < _total && (_probed >= _nextStep || now >= _nextTime))
                    {
                        // Moves the threshold to the first step boundary above _probed: with a
                        // step of 25, probe 25 moves it to 50. The clock deadline restarts from
                        // now, whichever condition fired.
                        while (_nextStep <= _probed)
                        {
                            _nextStep += _step;
                        }

                        _nextTime = now + _interval;
                        // Built inside the lock so probed, total, edge and backoff counts form one
                        // consistent snapshot.
                        report = new GoogleBigQueryLineageProgress(_probed, _total, _edges.Count, _quota.Backoffs, now);
                    }
                }

                // One report at a time, so an older status cannot arrive after a newer one.
                if (report == null || Interlocked.CompareExchange(ref _reporting, 1, 0) != 0)
                {
                    // A report that finds another one still being sent is dropped, not queued. A
                    // later step or clock deadline sends newer numbers.
                    return;
                }

                // Exceptions from the callback are swallowed, except cancellation, which reaches
                // the caller.
                try
                {
                    await _report(report);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                }
                finally
                {
                    // Cleared in finally, so a cancelled or failed send does not block every later
                    // report.
                    Volatile.Write(ref _reporting, 0);
                }
            }
        }

        /// <summary>
        /// Holds the links one probe gathered for a project and location, plus the gRPC status,
        /// detail and transport flag of a failure. The code that runs the probe sets these fields.
        /// </summary>
        private sealed class EntityProbe(string project, string location)
        {
            public List<Link> Links { get; } = [];

            public string Project { get; } = project;

            public string Location { get; } = location;

            public StatusCode? FailureStatus { get; set; }

            public string? FailureDetail { get; set; }

            public bool FailureIsTransport { get; set; }

            public bool Complete { get; set; }
        }

        /// <summary>
        /// The Dataform repositories listed, with the projects that were listed and the
        /// diagnostics of the listing.
        /// </summary>
        private sealed class DataformListing
        {
            /// <summary>
            /// Repository names are stored once each by exact, case-sensitive match.
            /// </summary>
            private readonly HashSet<string> _repositories = new(StringComparer.Ordinal);

            public HashSet<string> ProjectsListed { get; } = new(StringComparer.Ordinal);

            public GoogleBigQueryDataformDiagnostics Diagnostics { get; } = new();

            public void Add(string repositoryName) => _repositories.Add(repositoryName);

            /// <summary>The projects the repositories came from.</summary>
            public IReadOnlySet<string> ProjectsWithRepositories()
                => _repositories
                    .Select(name => name.Split('/'))
                    .Where(parts => parts.Length >= 2 && parts[0] == "projects" && parts[1].Length > 0)
                    .Select(parts => parts[1])
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            /// <summary>Always computed from the same list the count is.</summary>
            public IReadOnlyDictionary<string, int> RepositoriesByLocation()
                => _repositories
                    .GroupBy(LocationOfRepository, StringComparer.Ordinal)
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        }

        /// <summary>
        /// What the compilation probe has seen for one repository.
        /// </summary>
        private sealed class CompilationSearch
        {
            public bool HasReleaseConfig { get; set; }

            public bool FromReleaseConfig { get; set; }

            public int Seen { get; private set; }

            public int Workspace { get; private set; }

            /// <summary>
            /// Seen 0 gives NeverCompiled. Seen 3 with Workspace 3 gives OnlyWorkspaceCompilations.
            /// Seen 3 with Workspace 1 gives OnlyFailedCompilations.
            /// </summary>
            public GoogleBigQueryDataformRepositoryOutcome NoResultOutcome => Seen == 0
                ? GoogleBigQueryDataformRepositoryOutcome.NeverCompiled
                : Workspace == Seen
                    ? GoogleBigQueryDataformRepositoryOutcome.OnlyWorkspaceCompilations
                    : GoogleBigQueryDataformRepositoryOutcome.OnlyFailedCompilations;

            /// <summary>
            /// The counts are replaced, not added to, so only the latest list passed in counts. A
            /// result counts as a workspace compilation when its "workspace" field is non-empty.
            /// </summary>
            public void Saw(IReadOnlyCollection<JObject> compilationResults)
            {
                Seen = compilationResults.Count;
                Workspace = compilationResults.Count(c => !string.IsNullOrEmpty((string?)c["workspace"]));
            }
        }

        /// <summary>A failed <c>dataform:</c> call, with its status and whether it may be
        /// retried.</summary>
        internal sealed class DataformHttpException : Exception
        {
            private DataformHttpException(HttpStatusCode? status, string message, bool retryable)
                : base(message)
            {
                Status = status;
                Retryable = retryable;
            }

            public HttpStatusCode? Status { get; }

            public bool Retryable { get; }

            /// <summary>The API's own words (the JSON <c>error.message</c>) ride behind the
            /// status.</summary>
            public static DataformHttpException From(HttpStatusCode status, string url, string body)
            {
                string? apiMessage = null;
                try
                {
                    // A body that is not a JSON object makes the parse throw. That is ignored, and
                    // the message then carries only the status and path.
                    apiMessage = (string?)JObject.Parse(body)["error"]?["message"];
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }

                // For example, "HTTP 429 TooManyRequests on <path>: Quota exceeded". With no API
                // message, the text after the path is left off.
                var message = $"HTTP {(int)status} {status} on {PathOf(url)}"
                    + (string.IsNullOrWhiteSpace(apiMessage) ? "" : $": {apiMessage}");
                // 429 and every server error retry, anything else is final.
                return new DataformHttpException(
                    status,
                    Bound(message),
                    status == HttpStatusCode.TooManyRequests || (int)status >= (int)HttpStatusCode.InternalServerError);
            }

            /// <summary>A body that arrived and made no progress, such as the same next-page
            /// token twice.</summary>
            public static DataformHttpException Paging(string url, string reason)
                => new(null, Bound($"{PathOf(url)}: {reason}"), retryable: true);

            /// <summary>
            /// The path the call was made on, without the query string that carries the page
            /// token.
            /// </summary>
            private static string PathOf(string url)
            {
                // The DataformBase prefix is removed only when the url starts with it. Otherwise
                // the whole url is kept before the query is cut.
                var relative = url.StartsWith(DataformBase, StringComparison.Ordinal)
                    ? url[DataformBase.Length..]
                    : url;
                var query = relative.IndexOf('?');
                return query < 0 ? relative : relative[..query];
            }

            private static string Bound(string text)
                => text.Length <= SampleErrorMaxLength ? text : text[..SampleErrorMaxLength] + "...";

            /// <summary>
            /// Status becomes its numeric code, or null for paging errors, which have no HTTP
            /// status.
            /// </summary>
            public GoogleBigQueryDataformFailure ToFailure(string project, string? repository)
                => new(project, Message, false, (int?)Status, Retryable, repository, null);
        }
    }
}
