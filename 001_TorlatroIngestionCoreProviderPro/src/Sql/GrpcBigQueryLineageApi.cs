/*
 * Adapts a Data Lineage LineageClient to IBigQueryLineageApi. Each of the four calls folds the
 * caller's token into the stored CallSettings and passes the resulting paged stream through
 * Enumerate, so items arrive as each page is fetched.
 */
using Google.Api.Gax.Grpc;
using Google.Cloud.DataCatalog.Lineage.V1;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// The real <see cref="IBigQueryLineageApi"/> over gRPC.
/// </summary>
internal sealed class GrpcBigQueryLineageApi : IBigQueryLineageApi
{
    readonly LineageClient _client;
    /// <summary>
    /// Base settings shared by every call; WithCancellationToken returns a new settings object each
    /// time, so one request's token never leaks into another.
    /// </summary>
    readonly CallSettings _callSettings;

    public GrpcBigQueryLineageApi(LineageClient client, CallSettings callSettings)
    {
        _client = client;
        _callSettings = callSettings;
    }

    /// <summary>
    /// The token reaches the RPC through the call settings and also goes to Enumerate, which
    /// combines it with any token a consumer later supplies through WithCancellation.
    /// </summary>
    public IAsyncEnumerable<Link> SearchLinksAsync(SearchLinksRequest request, CancellationToken ct) =>
        Enumerate(_client.SearchLinksAsync(request, _callSettings.WithCancellationToken(ct)), ct);

    public IAsyncEnumerable<ProcessLinks> BatchSearchLinkProcessesAsync(BatchSearchLinkProcessesRequest request, CancellationToken ct) =>
        Enumerate(_client.BatchSearchLinkProcessesAsync(request, _callSettings.WithCancellationToken(ct)), ct);

    public IAsyncEnumerable<Run> ListRunsAsync(ListRunsRequest request, CancellationToken ct) =>
        Enumerate(_client.ListRunsAsync(request, _callSettings.WithCancellationToken(ct)), ct);

    public IAsyncEnumerable<LineageEvent> ListLineageEventsAsync(ListLineageEventsRequest request, CancellationToken ct) =>
        Enumerate(_client.ListLineageEventsAsync(request, _callSettings.WithCancellationToken(ct)), ct);

    // Walks every page of the paged response, passing the cancellation token on to
    // the underlying enumerator; an RpcException from any page escapes to the caller.
    static async IAsyncEnumerable<T> Enumerate<T>(
        IAsyncEnumerable<T> source,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var item in source.WithCancellation(ct))
            yield return item;
    }
}
