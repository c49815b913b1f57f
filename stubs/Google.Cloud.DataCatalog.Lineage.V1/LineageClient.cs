// Stand-in for the Data Lineage client of Google.Cloud.DataCatalog.Lineage.V1 and its builder: the paged calls the
// BigQuery provider makes (searchLinks, batchSearchLinkProcesses, runs.list, lineageEvents.list), done over the Data
// Lineage REST API (v1) with the given Google credential, on the builder's HTTP client factory when one is given. An
// HTTP error becomes the RpcException the gRPC client gives for it.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Grpc.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.DataCatalog.Lineage.V1;

public sealed class LineageClientBuilder
{
    public string? Endpoint { get; set; }

    public GoogleCredential? GoogleCredential { get; set; }

    public IHttpClientFactory? HttpClientFactory { get; set; }

    /// <summary>
    /// The credential must be set here, while the library's builder uses application default
    /// credentials when none is given.
    /// </summary>
    public Task<LineageClient> BuildAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new LineageClient(Endpoint ?? "datalineage.googleapis.com", GoogleCredential!, HttpClientFactory));
}

public class LineageClient
{
    private const string Scope = "https://www.googleapis.com/auth/cloud-platform";
    private static readonly JsonSerializer Json = new() { NullValueHandling = NullValueHandling.Ignore };

    private readonly HttpClient _http;
    private readonly ITokenAccess _token;

    internal LineageClient(string endpoint, GoogleCredential credential, IHttpClientFactory? httpClientFactory)
    {
        _token = credential.IsCreateScopedRequired ? credential.CreateScoped(Scope) : credential;
        _http = httpClientFactory?.CreateHttpClient(new CreateHttpClientArgs()) ?? new HttpClient();
        // An endpoint without a scheme is taken as an https host and calls go under its v1/ path,
        // while the library opens a gRPC channel to the endpoint.
        _http.BaseAddress = new Uri(new Uri(endpoint.Contains("://") ? endpoint : "https://" + endpoint), "v1/");
    }

    public virtual PagedAsyncEnumerable<SearchLinksResponse, Link> SearchLinksAsync(SearchLinksRequest request, CallSettings? callSettings = null) =>
        new Paged<SearchLinksResponse, Link>((token, ct) => SendAsync(HttpMethod.Post, $"{request.Parent}:searchLinks",
            new { source = Reference(request.Source), target = Reference(request.Target), pageToken = token }, callSettings, ct), r => r.Links);

    public virtual PagedAsyncEnumerable<BatchSearchLinkProcessesResponse, ProcessLinks> BatchSearchLinkProcessesAsync(
        BatchSearchLinkProcessesRequest request, CallSettings? callSettings = null) =>
        new Paged<BatchSearchLinkProcessesResponse, ProcessLinks>((token, ct) => SendAsync(HttpMethod.Post,
            $"{request.Parent}:batchSearchLinkProcesses", new { links = request.Links, pageToken = token }, callSettings, ct), r => r.ProcessLinks);

    public virtual PagedAsyncEnumerable<ListRunsResponse, Run> ListRunsAsync(ListRunsRequest request, CallSettings? callSettings = null) =>
        new Paged<ListRunsResponse, Run>((token, ct) => SendAsync(HttpMethod.Get, Query($"{request.Parent}/runs", token), null, callSettings, ct),
            r => r.Runs);

    public virtual PagedAsyncEnumerable<ListLineageEventsResponse, LineageEvent> ListLineageEventsAsync(
        ListLineageEventsRequest request, CallSettings? callSettings = null) =>
        new Paged<ListLineageEventsResponse, LineageEvent>((token, ct) => SendAsync(HttpMethod.Get,
            Query($"{request.Parent}/lineageEvents", token), null, callSettings, ct), r => r.LineageEvents);

    private static object? Reference(EntityReference? entity) => entity == null ? null : new { fullyQualifiedName = entity.FullyQualifiedName };

    private static string Query(string path, string? pageToken) => pageToken == null ? path : $"{path}?pageToken={Uri.EscapeDataString(pageToken)}";

    /// <summary>
    /// One call of the API under the call's deadline: the JSON answer, or the RpcException of its HTTP error; a
    /// failed connection is Unavailable and a passed deadline DeadlineExceeded, as over gRPC.
    /// </summary>
    private async Task<JObject> SendAsync(HttpMethod method, string path, object? body, CallSettings? callSettings, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, callSettings?.CancellationToken ?? default);
        // Only an expiration given as a timeout is applied, and retry settings are not read, where
        // the library also honours an absolute deadline and retries.
        if (callSettings?.Expiration?.Timeout is { } timeout) deadline.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(method, path);
            var token = await _token.GetAccessTokenForRequestAsync(_http.BaseAddress!.ToString(), deadline.Token);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                request.Content = new StringContent(JObject.FromObject(body, Json).ToString(Formatting.None), Encoding.UTF8, "application/json");

            using var response = await _http.SendAsync(request, deadline.Token);
            var text = await response.Content.ReadAsStringAsync(deadline.Token);
            if (response.IsSuccessStatusCode)
                return text.Length == 0 ? new JObject() : JObject.Parse(text);
            throw Failure(response.StatusCode, text);
        }
        catch (HttpRequestException e)
        {
            throw new RpcException(new Status(StatusCode.Unavailable, e.Message, e));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !(callSettings?.CancellationToken?.IsCancellationRequested ?? false))
        {
            throw new RpcException(new Status(StatusCode.DeadlineExceeded, "Deadline Exceeded"));
        }
    }

    // The status the API names in its error, else the one its HTTP code stands for.
    private static RpcException Failure(HttpStatusCode status, string text)
    {
        JObject? error = null;
        try
        {
            error = JObject.Parse(text)["error"] as JObject;
        }
        catch (JsonException)
        {
        }

        var code = Enum.TryParse<StatusCode>(((string?)error?["status"])?.Replace("_", ""), true, out var named) ? named : (int)status switch
        {
            400 => StatusCode.InvalidArgument,
            401 => StatusCode.Unauthenticated,
            403 => StatusCode.PermissionDenied,
            404 => StatusCode.NotFound,
            409 => StatusCode.Aborted,
            429 => StatusCode.ResourceExhausted,
            499 => StatusCode.Cancelled,
            501 => StatusCode.Unimplemented,
            502 or 503 => StatusCode.Unavailable,
            504 => StatusCode.DeadlineExceeded,
            >= 500 => StatusCode.Internal,
            _ => StatusCode.Unknown,
        };
        return new RpcException(new Status(code, (string?)error?["message"] ?? $"HTTP {(int)status} {status}"));
    }

    // Each page is one call, sent with the previous answer's nextPageToken until an answer has none.
    private sealed class Paged<TResponse, TResource>(Func<string?, CancellationToken, Task<JObject>> call, Func<TResponse, List<TResource>> items)
        : PagedAsyncEnumerable<TResponse, TResource>
    {
        /// <summary>
        /// Only item enumeration is provided: AsRawResponses and ReadPageAsync are not overridden,
        /// while the library's paged sequences implement both.
        /// </summary>
        public override IAsyncEnumerator<TResource> GetAsyncEnumerator(CancellationToken cancellationToken = default) =>
            Items(cancellationToken).GetAsyncEnumerator(cancellationToken);

        private async IAsyncEnumerable<TResource> Items([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            string? token = null;
            do
            {
                var page = await call(token, ct);
                foreach (var item in items(page.ToObject<TResponse>()!))
                    yield return item;
                token = (string?)page["nextPageToken"];
            } while (!string.IsNullOrEmpty(token));
        }
    }
}
