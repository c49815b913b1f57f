/*
 * Collects lineage from a lineage API for the BigQuery provider. One method turns batches of link
 * names into process names, then expands each process into column edges. The other method searches
 * for links where one entity is the source or the target. Every call goes through the quota gate
 * under the breaker's token, and the method first checks whether the project's breaker is open.
 * Each call's outcome is recorded against the project, and work stops quietly when the breaker
 * opens or cancels a call. Cancellation of `ct` is never caught here, so it reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Google.Cloud.DataCatalog.Lineage.V1;
using Grpc.Core;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed partial class GoogleBigQueryProvider : IProvider
{
    /// <summary>Where the connection's default project came from.</summary>
    internal enum DefaultProjectSource
    {
        ConnectionProjectId,
        FirstOfProjects,
        ServiceAccountKey
    }

    /// <summary>
    /// Returns the failure tally: the failure count, last status, first error text, whether any
    /// failure was transient, and how many failures `IsClientSideFailure` counted. Edges go into
    /// the shared `seen` and `rows` collections.
    /// </summary>
    private static async Task<(int Failures, StatusCode? LastStatus, string? FirstError, bool Transient, int ClientSideFailures)> SearchLinkProcessesAsync(
        IBigQueryLineageApi api,
        IReadOnlyDictionary<string, string> fqnToObjectKey,
        IReadOnlySet<string> columnObjectKeys,
        HashSet<(string, string)> seen,
        List<object[]> rows,
        string project,
        string location,
        HashSet<string> linkNames,
        LineageCircuitBreaker breaker,
        LineageQuotaGate quota,
        CancellationToken ct)
    {
        var parent = LineageParent(project, location);
        var failures = 0;
        var clientSideFailures = 0;
        StatusCode? lastStatus = null;
        string? firstError = null;
        var transient = false;
        var processes = new HashSet<string>();
        // A list copy allows `GetRange` slicing. For example, 250 links with a batch size of 100
        // give ranges of 100, 100 and 50.
        var links = linkNames.ToList();

        for (var offset = 0; offset < links.Count; offset += LinkBatchSize)
        {
            // An open breaker ends the scan and returns the tally so far, before any process is
            // expanded.
            if (breaker.IsOpen(project))
            {
                return (failures, lastStatus, firstError, transient, clientSideFailures);
            }

            var batch = links.GetRange(offset, Math.Min(LinkBatchSize, links.Count - offset));
            var request = new BatchSearchLinkProcessesRequest { Parent = parent };
            request.Links.AddRange(batch);

            try
            {
                // The call is bounded by `breaker.Token`, not `ct`. `ct` only decides which
                // exceptions the handlers below catch.
                var found = await quota.RunAsync<List<string>>(token => api.BatchSearchLinkProcessesAsync(request, token).Select(p => p.Process).ToListAsync(token).AsTask(), breaker.Token);
                processes.UnionWith(found);
                breaker.RecordSuccess(project);
            }
            catch (RpcException ex) when (!ct.IsCancellationRequested)
            {
                // A Cancelled status while the breaker token is cancelled is treated as a breaker
                // stop, not a failure, so it is not counted.
                if (ex.StatusCode == StatusCode.Cancelled && breaker.Token.IsCancellationRequested)
                {
                    return (failures, lastStatus, firstError, transient, clientSideFailures);
                }

                var status = LineageRpcFailure.EffectiveStatus(ex);
                failures++;
                clientSideFailures += IsClientSideFailure(ex) ? 1 : 0;
                lastStatus = status;
                // ORed, so a single transient status marks the whole result as transient.
                transient |= GoogleBigQueryLineageScope.IsTransient(status);
                // Only the first error text is kept; later failures update only the count and
                // `lastStatus`.
                firstError ??= Describe(ex);
                breaker.RecordFailure(project, status);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Cancellation not caused by `ct` ends the scan without counting a failure.
                return (failures, lastStatus, firstError, transient, clientSideFailures);
            }
        }

        // Processes were deduplicated across batches. A failed batch still leaves the processes
        // found by the other batches to expand.
        foreach (var process in processes)
        {
            if (breaker.IsOpen(project))
            {
                break;
            }

            try
            {
                // The lambda returns true only to fit the generic `RunAsync`.
                await quota.RunAsync<bool>(async token => { await AddProcessColumnEdges(api, process, fqnToObjectKey, columnObjectKeys, seen, rows, token); return true; }, breaker.Token);
                breaker.RecordSuccess(project);
            }
            catch (RpcException ex) when (!ct.IsCancellationRequested)
            {
                if (ex.StatusCode == StatusCode.Cancelled && breaker.Token.IsCancellationRequested)
                {
                    // Leaving the loop returns the same tally that a direct return would.
                    break;
                }

                var status = LineageRpcFailure.EffectiveStatus(ex);
                failures++;
                clientSideFailures += IsClientSideFailure(ex) ? 1 : 0;
                lastStatus = status;
                transient |= GoogleBigQueryLineageScope.IsTransient(status);
                firstError ??= Describe(ex);
                breaker.RecordFailure(project, status);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break;
            }
        }

        return (failures, lastStatus, firstError, transient, clientSideFailures);
    }

    private async Task<EntityProbe> ProbeEntityAsync(
        IBigQueryLineageApi api,
        string fqnBody,
        LineageCircuitBreaker breaker,
        LineageQuotaGate quota,
        CancellationToken ct)
    {
        var fqn = LineageFqnPrefix + fqnBody;
        // Uses the project named in the FQN body, or `DefaultProject` when none is parsed.
        var project = ProjectFromFqnBody(fqnBody) ?? DefaultProject;
        var location = LineageLocationOf(fqnBody);
        var parent = LineageParent(project, location);
        var probe = new EntityProbe(project, location);
        // Two searches: links with the entity as source, then links with it as target.
        var requests = new[]
        {
            new SearchLinksRequest { Parent = parent, Source = new EntityReference { FullyQualifiedName = fqn } },
            new SearchLinksRequest { Parent = parent, Target = new EntityReference { FullyQualifiedName = fqn } }
        };

        foreach (var request in requests)
        {
            if (breaker.IsOpen(project))
            {
                return probe;
            }

            try
            {
                var links = await quota.RunAsync<List<Link>>(token => api.SearchLinksAsync(request, token).ToListAsync(token).AsTask(), breaker.Token);
                probe.Links.AddRange(links);
                breaker.RecordSuccess(project);
            }
            catch (RpcException ex) when (!ct.IsCancellationRequested)
            {
                if (ex.StatusCode == StatusCode.Cancelled && breaker.Token.IsCancellationRequested)
                {
                    return probe;
                }

                var status = LineageRpcFailure.EffectiveStatus(ex);
                // Only the first failure's status, detail and transport flag are kept on the
                // probe.
                if (!probe.FailureStatus.HasValue)
                {
                    probe.FailureStatus = status;
                    probe.FailureDetail = Describe(ex);
                    probe.FailureIsTransport = IsClientSideFailure(ex);
                }

                breaker.RecordFailure(project, status);
                // A breaker status ends the probe. Any other failure moves on to the next request,
                // so `Complete` can end up true while `FailureStatus` is set.
                if (LineageCircuitBreaker.IsBreakerStatus(status))
                {
                    return probe;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return probe;
            }
        }

        // Reached only when neither request returned early.
        probe.Complete = true;
        return probe;
    }
}
