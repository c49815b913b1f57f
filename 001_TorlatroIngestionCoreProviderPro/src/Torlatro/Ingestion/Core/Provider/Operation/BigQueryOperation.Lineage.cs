/*
 * Runs the full-scan path of the BigQuery operation and turns one Data Lineage API pass into edges
 * plus operator-facing log messages. RunFull scans datasets in parallel with a shared LineageKeys
 * object, then, when lineage scanning is on, fetches Dataform data, emits lineage and writes the
 * Dataform output. GetLineage probes the provider with those keys, logs a per-project breakdown
 * and, for an incomplete pass, a single warning from DescribeLineageOutcome, which picks its
 * advice through the two LineageAdvice overloads. Data Lineage API failures anywhere in the
 * inner-exception chain degrade to zero edges; other failures are logged and rethrown.
 * EmitEmptyFull and EmitEmptyDiff emit results pointing at output files whose writer was opened
 * and closed without rows.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Serialization;
using Google.Cloud.DataCatalog.Lineage.V1;
using Google.Protobuf.WellKnownTypes;
using Google.Type;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using static Grpc.Core.StatusCode;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>
    /// The writer is created and closed at once so the output files exist but hold no rows; the
    /// result then lists every output path tagged Full, with empty statistics, and run is passed
    /// straight through to Emit.
    /// </summary>
    private async Task EmitEmptyFull(QueryRequest query, FullTypeFileManager fileManager, OutputWriterOptions options, DatasetRun? run = null)
    {
        var info = FileInfoOf(fileManager, query);
        await OutputWriterFactory.CreateJsonLiteWriter(info, options).Close();
        await Emit(new QueryResult(
            query.MessageType,
            info.OutputPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Full)).ToList(),
            QueryStatistics.Empty), run);
    }

    /// <summary>
    /// Diff counterpart of EmitEmptyFull: closing the diff writer leaves empty added and deleted
    /// files, and the emitted result lists all added paths before all deleted ones.
    /// </summary>
    private async Task EmitEmptyDiff(QueryRequest query, DiffTypeFileManager diffTypeFileManager, OutputWriterOptions options, DatasetRun? run = null)
    {
        var fileInfo = FileInfoOf(diffTypeFileManager, query);
        await OutputWriterFactory.CreateJsonLiteDiffWriter(fileInfo, options).Close();
        var added = fileInfo.DiffAddedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Added));
        var deleted = fileInfo.DiffDeletedPaths.Select(x => (x.Item1, x.Item2, IngestionDataType.Deleted));
        await Emit(new QueryResult(query.MessageType, added.Concat(deleted).ToList(), QueryStatistics.Empty), run);
    }

    internal async Task RunFull(
        GoogleBigQueryProvider provider,
        ILookup<string, QueryRequest> queries,
        IIngestionOperationInput input,
        OutputWriterOptions options)
    {
        var fileManager = new FullTypeFileManager(_configurationProvider, input);
        var keys = new LineageKeys();
        var datasets = await provider.GetDatasetsToBeProcessed();
        // The ILookup indexer yields an empty sequence for a dataset with no registered queries,
        // so queries[dataset] never throws; the same keys instance is handed to every parallel
        // dataset scan and read afterwards by the lineage step.
        await ScanDatasets(datasets, provider.Settings.ParallelDatasets,
            (dataset, ct) => ScanDatasetFull(provider, dataset, queries[dataset], fileManager, options, ct),
            keys);

        // Lineage starts only after ScanDatasets has been awaited, because GetLineage probes the
        // keys passed to it; dataform may be null, in which case EmitLineageFull receives null.
        if (provider.Settings.ScanLineage)
        {
            var dataform = await GetDataform(provider, queries);
            await EmitLineageFull(provider, queries, fileManager, options, keys, dataform?.Item2);
            await WriteDataformFull(dataform, fileManager, options);
        }
    }

    // Lineage is an extra signal over objects that were already written, so a failing Data Lineage
    // API degrades to "no lineage" instead of failing the data source; any other failure is logged
    // and rethrown.
    private async Task<(QueryRequest query, List<object[]> rows, GoogleBigQueryLineageScope unconfirmed)?> GetLineage(
        GoogleBigQueryProvider provider, ILookup<string, QueryRequest> queries, LineageKeys keys)
    {
        // The first dependency-type query across all dataset groups is used; its identifier,
        // source and key label every log entry and it is returned with the edges.
        var dependencyQuery = queries.SelectMany(x => x).FirstOrDefault(x => IsDependencyMessageType(x.MessageType));
        if (dependencyQuery == null)
        {
            _logger.LogWarning(
                "ScanLineage is on but no '{MessageType}' query is registered — install the lineage package. Skipping.",
                DependencyMessageType);
            // Returning null, rather than an empty tuple, tells the caller that no dependency
            // query exists at all, unlike an API failure, which still returns the query.
            return null;
        }

        try
        {
            await LogIngestion(SeverityEnum.Information, IngestionLog.Info(
                $"Lineage: probing the Data Lineage API for {keys.FqnToObjectKey.Count} table(s)/view(s), " +
                $"up to {GoogleBigQueryProvider.LineageMaxConcurrency} at a time.", "Google BigQuery"));

            var result = await provider.GetLineageEdges(keys.FqnToObjectKey, keys.ColumnObjectKeys, LogLineageProgress);

            // For example, 65.123 s, 40 edges from 12 entities and 3 backoffs give "Lineage
            // finished in 0:01:05.123: 40 edge(s) from 12 table(s)/view(s), paused 3 time(s) for
            // the API read quota."
            await LogIngestion(SeverityEnum.Information, IngestionLog.Info(
                $"Lineage finished in {result.Elapsed:g}: {result.Rows.Count} edge(s) from {result.Entities} table(s)/view(s)" +
                (result.QuotaBackoffs > 0 ? $", paused {result.QuotaBackoffs} time(s) for the API read quota" : "") +
                (result.IsIncomplete ? " (incomplete, see the warning)." : "."), "Google BigQuery"));

            // The project breakdown goes to the ingestion log; the ILogger copy also carries the
            // samples of dropped endpoints.
            foreach (var line in DescribeLineageBreakdown(result))
            {
                await LogIngestion(SeverityEnum.Information, IngestionLog.Info(line, "Google BigQuery"));
            }
            // The breakdown's last line is the all-project summary, already written to the
            // ingestion log, so SkipLast(1) sends only the per-project lines, now with sample
            // dropped endpoints, to ILogger.
            foreach (var line in DescribeLineageBreakdown(result, withSamples: true).SkipLast(1))
            {
                _logger.LogInformation("Data source {DataSource}: {Line}", dependencyQuery.Identifier, line);
            }

            var outcome = DescribeLineageOutcome(result);
            if (outcome is not null)
            {
                await WarnLineageIncomplete(dependencyQuery, outcome);
            }

            // A null Unconfirmed scope from the provider is read as nothing unconfirmed.
            return (dependencyQuery, result.Rows, result.Unconfirmed ?? NothingUnconfirmed);
        }
        catch (Exception e) when (IsLineageApiFailure(e))
        {
            await WarnLineageUnavailable(dependencyQuery, e);
            // Everything is unconfirmed on a transient failure; on a non-transient status
            // (PermissionDenied, Unauthenticated) the API gave a definite answer, so nothing is.
            var unconfirmed = IsTransientLineageFailure(e) ? GoogleBigQueryLineageScope.Everything : NothingUnconfirmed;
            // An empty row list still carries the dependency query, so the caller can emit lineage
            // with no edges instead of skipping it.
            return (dependencyQuery, new List<object[]>(), unconfirmed);
        }
        catch (Exception e)
        {
            await LogIngestion(SeverityEnum.Error, IngestionLog.QueryFailed(e, dependencyQuery.MessageType, dependencyQuery.Source, dependencyQuery.Key, null));
            // A bare throw keeps the original stack trace after the failure is recorded in the
            // ingestion log.
            throw;
        }
    }

    // Walks the inner-exception chain, since a library failure arrives wrapped. The Data Lineage
    // client may also wrap the status into a GoogleApiException.
    internal static bool IsLineageApiFailure(Exception e)
    {
        // Only InnerException is followed, so for an AggregateException just its first inner
        // exception is examined.
        for (Exception? x = e; x != null; x = x.InnerException)
        {
            if (x is RpcException || x is Google.GoogleApiException)
            {
                return true;
            }
        }
        return false;
    }

    // An RpcException's status decides through the breaker's classification; without one,
    // a GoogleApiException's own error decides.
    internal static bool IsTransientLineageFailure(Exception e)
    {
        // An RpcException anywhere in the chain decides, even when a GoogleApiException is also
        // present.
        if (RpcStatusOf(e) is { } status)
        {
            return GoogleBigQueryLineageScope.IsTransient(status);
        }
        return FindGoogleApiException(e) is { } apiError && IsTransientApiError(apiError);
    }

    // Error messages may echo a proxy URI with credentials, so they are scrubbed before logging.
    private async Task WarnLineageUnavailable(QueryRequest dependencyQuery, Exception e)
    {
        _logger.LogWarning(
            "Data source {DataSource}: lineage unavailable, degrading to no edges. The scanned objects are unaffected. {Error}",
            dependencyQuery.Identifier, UriUserInfo.Scrub(e.Message));

        await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(
            "Lineage was requested but the Data Lineage API call failed, so no lineage edges were loaded. The scanned objects are unaffected. " +
            LineageAdvice(RpcStatusOf(e), endpointBreakerOpen: false) + " " +
            "Error: " + UriUserInfo.Scrub(e.Message), "Google BigQuery"));
    }

    private async Task WarnLineageIncomplete(QueryRequest dependencyQuery, string warning)
    {
        _logger.LogWarning("Data source {DataSource}: lineage incomplete. {Warning}", dependencyQuery.Identifier, warning);
        await LogIngestion(SeverityEnum.Warning, IngestionLog.Error(warning, "Google BigQuery"));
    }

    // The effective status recorded for the first RpcException in the chain.
    private static StatusCode? RpcStatusOf(Exception e)
    {
        for (Exception? x = e; x != null; x = x.InnerException)
        {
            if (x is RpcException rpc)
            {
                // The first RpcException met in the chain decides, even if a deeper one carries
                // another status.
                return Providers.Sql.LineageRpcFailure.EffectiveStatus(rpc);
            }
        }
        return null;
    }

    /// <summary>
    /// A null status falls to the default arm with the generic enable-API-and-role advice; the
    /// guarded Unavailable/DeadlineExceeded arm has to stay above the plain arms for those codes.
    /// </summary>
    internal static string LineageAdvice(StatusCode? status, bool endpointBreakerOpen) =>
        status switch
        {
            StatusCode.PermissionDenied => LineageRoleAdvice,
            StatusCode.Unauthenticated => "The Data Lineage API did not accept the service account's credentials; check that the key is valid and not revoked. " +
                LineageRoleAdvice,
            StatusCode.Unavailable or StatusCode.DeadlineExceeded when endpointBreakerOpen => LineageUnreachableAdvice,
            StatusCode.Unavailable => "The Data Lineage API was briefly unavailable; the next scan tries again.",
            StatusCode.DeadlineExceeded => "This is usually a deadline on a heavily-linked table; the next scan tries it again.",
            StatusCode.ResourceExhausted => "The Data Lineage API read quota (per minute, per project, user and region) stayed exhausted even after " +
                "backing off. Raise the 'Data Lineage Read Requests' quota on the service account's project, or avoid running several lineage scans " +
                "with the same account at the same time.",
            _ => "Check that the Data Lineage API (datalineage.googleapis.com) is enabled on every scanned project and that the service account " +
                "has roles/datalineage.viewer.",
        };

    // When transport failures dominate the tally the diagnosis is the connection, not the API:
    // name the route the calls take and how to open it, instead of the generic API advice.
    internal static string LineageAdvice(StatusCode? status, bool endpointBreakerOpen, GoogleBigQueryLineageResult result)
    {
        if (result.TransportFailedEntities == 0)
        {
            // With no transport failures the plain advice is returned, without the route sentence.
            return LineageAdvice(status, endpointBreakerOpen);
        }

        var route = result.Route is null ? "" : $" Calls to datalineage.googleapis.com go {result.Route}.";
        // Example: status Internal, SkipStatusCounts[Internal] = 6 and ColumnPassLastStatus
        // Internal with 2 failures give transport = 8; TransportFailedStatusCounts[Internal] = 5
        // makes 10 > 8, so connectivity advice is chosen, while 4 gives 8 > 8, false, so the
        // status advice is used.
        var transport = status is { } s ? result.SkipStatusCounts.GetValueOrDefault(s) + (result.ColumnPassLastStatus == s ? result.ColumnPassFailures : 0) : 0;
        var transportDominant = status is StatusCode.Unknown or StatusCode.Internal
            && result.TransportFailedStatusCounts.GetValueOrDefault(status.Value) * 2 > transport;
        // The route sentence is added in both branches; for a null status transport is 0 and
        // transportDominant is false.
        return transportDominant ? $"{LineageConnectivityAdvice}{route} Check that this host can reach datalineage.googleapis.com on port 443 that way: " +
            "through the proxy (it must allow CONNECT to datalineage.googleapis.com, as it does for the BigQuery API), or " +
            "directly by adding the host to the proxy bypass list (NO_PROXY, or the Windows proxy exceptions)."
            : LineageAdvice(status, endpointBreakerOpen) + route;
    }

    // Everything an operator needs to act on — what failed, how many times, in which project,
    // and the first API error verbatim — is in this one message.
    internal static string? DescribeLineageOutcome(GoogleBigQueryLineageResult result)
    {
        if (!result.IsIncomplete)
        {
            // A complete pass yields null, and GetLineage then writes no warning.
            return null;
        }

        var notTouched = "The scanned objects are unaffected.";

        if (result.GlobalBreakerStatus is { } globalStatus)
        {
            // After the endpoint had answered, a deadline or unavailable trip needs a longer run
            // of failures and means the endpoint stopped answering mid-pass.
            var lostMidPass = result.EndpointAnsweredBeforeTrip &&
                globalStatus is StatusCode.DeadlineExceeded or StatusCode.Unavailable;
            // The threshold only feeds the message wording; it matches the run length the message
            // reports for that kind of trip.
            var globalThreshold = lostMidPass ? 25 : 5;
            var parts = new List<string>
            {
                $"Lineage stopped early: {globalThreshold} Data Lineage API calls in a row failed with {globalStatus}, so " +
                $"{result.NotProbedEntities} of {result.Entities} table(s)/view(s) were not probed and column lineage was skipped. " +
                $"{result.Rows.Count} edge(s) found before that were loaded. {notTouched}",
                lostMidPass ? LineageLostMidPassAdvice : LineageAdvice(globalStatus, endpointBreakerOpen: true, result),
            };
            // The global-breaker message returns here, so the project, skip and column sections
            // below are never combined with it.
            AddSampleError(parts, result);
            return string.Join(" ", parts);
        }

        var problems = new List<string>();
        StatusCode? reportedStatus = null;

        if (result.ProjectBreakers.Count > 0)
        {
            var projects = string.Join(", ", result.ProjectBreakers.Keys.Order(StringComparer.Ordinal));
            // Distinct statuses are ordered by enum value and joined with a slash, e.g.
            // "PermissionDenied/Unavailable".
            var stopStatus = string.Join("/", result.ProjectBreakers.Values.Distinct().Order());
            problems.Add($"Lineage was skipped for project(s) [{projects}] after {GoogleBigQueryProvider.LineageBreakerThreshold} {stopStatus} failures in a row; " +
                "their column lineage was skipped too.");
            // reportedStatus is chosen in priority order: a project breaker's status first, then
            // the most frequent skip status, then the last column-pass status.
            reportedStatus = result.ProjectBreakers.Values.First();
        }

        var failedEntities = result.SkippedEntities + result.NotProbedEntities;
        if (failedEntities > 0)
        {
            // Per-code counts, most frequent first.
            var byCode = result.SkipStatusCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .ToList();
            // Entities can fail without any recorded status, for example when they were only not
            // probed, hence the "not probed" wording.
            var statuses = byCode.Count == 0
                ? "not probed"
                : string.Join(", ", byCode.Select(kv => $"{kv.Value} {kv.Key}"));
            problems.Add($"Lineage is incomplete: {failedEntities} of {result.Entities} table(s)/view(s) " +
                $"were skipped because the Data Lineage API failed for them ({statuses}); edges found for " +
                "the other entities were loaded.");
            reportedStatus ??= byCode.Count > 0 ? byCode[0].Key : null;
        }

        if (result.ColumnPassFailures > 0)
        {
            problems.Add($"{result.ColumnPassFailures} column-lineage call(s) failed (last status {result.ColumnPassLastStatus}); the column edges behind them are missing.");
            reportedStatus ??= result.ColumnPassLastStatus;
        }

        // If none of the three sections applied, the message is just this note plus the advice for
        // a null status.
        problems.Add(notTouched);
        problems.Add(LineageAdvice(reportedStatus, endpointBreakerOpen: false, result));
        AddSampleError(problems, result);
        return string.Join(" ", problems);
    }

    // One line per project, then a summary line over all projects and the endpoint projects of
    // dropped links.
    internal static IReadOnlyList<string> DescribeLineageBreakdown(GoogleBigQueryLineageResult result, bool withSamples = false)
    {
        var projects = result.ProjectSummaries;
        if (projects.Count == 0)
        {
            // With no project summaries there is no summary line either, so the SkipLast(1) in
            // GetLineage has nothing to drop.
            return [];
        }

        var lines = projects.Select(p =>
            $"Lineage in project {p.Project}: {p.Tables} table(s)/view(s) probed" +
            (p.FailedTables > 0 ? $" ({p.FailedTables} failed or not probed)" : "") +
            $", {p.Links} link(s) returned, {p.EdgesKept} table edge(s) kept, {p.OrphanLinks} link(s) dropped " +
            "because an endpoint is not a scanned table/view" +
            (withSamples && p.ForeignSamples.Count > 0
                ? " (e.g. " + string.Join(", ", p.ForeignSamples) + ")"
                : "") + ".")
            .ToList();

        // ForeignProjects is taken in the order given; only the first LineageTopForeignProjects
        // are named and the rest are counted as "and N more".
        var foreign = result.ForeignProjects
            .Take(LineageTopForeignProjects)
            .Select(f => $"{f.Project} {f.DroppedLinks}" + (f.Scanned ? " (a scanned project: objects outside the scan scope)" : ""))
            .ToList();

        // This summary is always appended last, which GetLineage relies on when it drops the final
        // line for ILogger.
        lines.Add($"Lineage by project: {projects.Count} project(s), {projects.Sum(p => p.Tables)} table(s)/view(s) probed, " +
            $"{result.TableLinks} distinct link(s) returned, {result.TableEdges} table edge(s) kept, " +
            $"{result.DroppedLinks} link(s) dropped because an endpoint is not scanned" +
            (foreign.Count > 0 ? "; dropped links by endpoint project: " + string.Join(", ", foreign) : "") +
            (result.ForeignProjects.Count > foreign.Count ? $", and {result.ForeignProjects.Count - foreign.Count} more" : "") +
            ". Only edges between two scanned tables/views are loaded; to keep the dropped ones, scan the endpoint " +
            "project/dataset in this data source.");

        return lines;
    }

    private static void AddSampleError(List<string> parts, GoogleBigQueryLineageResult result)
    {
        // Blank or whitespace-only sample errors are left out instead of producing an empty "First
        // error:" suffix.
        if (!string.IsNullOrWhiteSpace(result.SampleError))
        {
            parts.Add("First error: " + result.SampleError);
        }
    }
}
