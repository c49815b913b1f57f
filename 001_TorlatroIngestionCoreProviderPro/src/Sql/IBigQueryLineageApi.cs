/*
 * Wraps the four Data Lineage calls used: link search, batch search of link processes, runs and
 * lineage events. Each call takes its protobuf request and returns an async stream that the caller
 * enumerates and can cancel through the token.
 */
using Google.Api.Gax;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

internal interface IBigQueryLineageApi
{
    IAsyncEnumerable<Google.Cloud.DataCatalog.Lineage.V1.Link> SearchLinksAsync(
        Google.Cloud.DataCatalog.Lineage.V1.SearchLinksRequest request, CancellationToken ct);

    IAsyncEnumerable<Google.Cloud.DataCatalog.Lineage.V1.ProcessLinks> BatchSearchLinkProcessesAsync(
        Google.Cloud.DataCatalog.Lineage.V1.BatchSearchLinkProcessesRequest request, CancellationToken ct);

    IAsyncEnumerable<Google.Cloud.DataCatalog.Lineage.V1.Run> ListRunsAsync(
        Google.Cloud.DataCatalog.Lineage.V1.ListRunsRequest request, CancellationToken ct);

    IAsyncEnumerable<Google.Cloud.DataCatalog.Lineage.V1.LineageEvent> ListLineageEventsAsync(
        Google.Cloud.DataCatalog.Lineage.V1.ListLineageEventsRequest request, CancellationToken ct);
}
