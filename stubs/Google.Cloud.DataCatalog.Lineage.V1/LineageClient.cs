// Stand-in for the Data Lineage client of Google.Cloud.DataCatalog.Lineage.V1. The gRPC service cannot be reached
// from this build, so every paged call fails the way an unreachable endpoint does (RpcException, Unavailable), and
// the caller takes its "lineage unavailable" path.
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Grpc.Core;

namespace Google.Cloud.DataCatalog.Lineage.V1;

public sealed class LineageClientBuilder
{
    public string? Endpoint { get; set; }

    public GoogleCredential? GoogleCredential { get; set; }

    public Task<LineageClient> BuildAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new LineageClient(Endpoint ?? "datalineage.googleapis.com"));
}

public class LineageClient
{
    private readonly string _endpoint;

    internal LineageClient(string endpoint) => _endpoint = endpoint;

    public virtual PagedAsyncEnumerable<SearchLinksResponse, Link> SearchLinksAsync(SearchLinksRequest request, CallSettings? callSettings = null) =>
        new Unreachable<SearchLinksResponse, Link>(_endpoint);

    public virtual PagedAsyncEnumerable<BatchSearchLinkProcessesResponse, ProcessLinks> BatchSearchLinkProcessesAsync(
        BatchSearchLinkProcessesRequest request, CallSettings? callSettings = null) =>
        new Unreachable<BatchSearchLinkProcessesResponse, ProcessLinks>(_endpoint);

    public virtual PagedAsyncEnumerable<ListRunsResponse, Run> ListRunsAsync(ListRunsRequest request, CallSettings? callSettings = null) =>
        new Unreachable<ListRunsResponse, Run>(_endpoint);

    public virtual PagedAsyncEnumerable<ListLineageEventsResponse, LineageEvent> ListLineageEventsAsync(
        ListLineageEventsRequest request, CallSettings? callSettings = null) =>
        new Unreachable<ListLineageEventsResponse, LineageEvent>(_endpoint);

    private sealed class Unreachable<TResponse, TResource>(string endpoint) : PagedAsyncEnumerable<TResponse, TResource>
    {
        private RpcException Failure() =>
            new(new Status(StatusCode.Unavailable, $"The Data Lineage API at '{endpoint}' is not available in this build."));

        public override IAsyncEnumerable<TResponse> AsRawResponses() => Fail<TResponse>();

        public override Task<Page<TResource>> ReadPageAsync(int pageSize, CancellationToken cancellationToken = default) =>
            Task.FromException<Page<TResource>>(Failure());

        public override IAsyncEnumerator<TResource> GetAsyncEnumerator(CancellationToken cancellationToken = default) =>
            Fail<TResource>().GetAsyncEnumerator(cancellationToken);

        private async IAsyncEnumerable<T> Fail<T>()
        {
            await Task.Yield();
            throw Failure();
#pragma warning disable CS0162
            yield break;
#pragma warning restore CS0162
        }
    }
}
