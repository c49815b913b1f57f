// Stand-in for the Google.Apis.Bigquery.v2 service: the REST transport of the BigQuery API (v2) with the
// credential the caller gives, and the datasets.list request the BigQuery provider pages through.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Apis.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Bigquery.v2;

public class BigqueryService : IDisposable
{
    internal const string Scope = "https://www.googleapis.com/auth/bigquery";
    private const string BaseUri = "https://bigquery.googleapis.com/bigquery/v2/";

    private readonly HttpClient _http;
    private readonly ITokenAccess _token;

    /// <summary>
    /// Takes the credential itself and scopes it to BigQuery when it needs scopes, whereas the
    /// library's service is built from a BaseClientService.Initializer.
    /// </summary>
    internal BigqueryService(GoogleCredential credential, Google.Apis.Http.IHttpClientFactory? httpClientFactory)
    {
        _token = credential.IsCreateScopedRequired ? credential.CreateScoped(Scope) : credential;
        _http = httpClientFactory?.CreateHttpClient(new Google.Apis.Http.CreateHttpClientArgs()) ?? new HttpClient();
        _http.BaseAddress = new Uri(BaseUri);
        Datasets = new DatasetsResource(this);
    }

    public virtual DatasetsResource Datasets { get; }

    /// <summary>One call of the API: the JSON answer, or a <see cref="GoogleApiException"/> carrying the API's error.</summary>
    internal async Task<JObject> SendAsync(HttpMethod method, string path, JObject? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        var token = await _token.GetAccessTokenForRequestAsync(BaseUri, ct);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode)
            return text.Length == 0 ? new JObject() : JObject.Parse(text);

        throw Failure(response.StatusCode, text);
    }

    private static GoogleApiException Failure(HttpStatusCode status, string text)
    {
        RequestError? error = null;
        try
        {
            if (JObject.Parse(text)["error"] is JObject json)
            {
                error = new RequestError
                {
                    Code = (int?)json["code"] ?? (int)status,
                    Message = (string?)json["message"],
                    Errors = (json["errors"] as JArray ?? [])
                        .Select(e => new SingleError { Reason = (string?)e["reason"], Message = (string?)e["message"], Domain = (string?)e["domain"] })
                        .ToList()
                };
            }
        }
        catch (JsonException)
        {
        }

        return new GoogleApiException("bigquery", error?.Message ?? $"HTTP {(int)status} {status}")
        {
            HttpStatusCode = status,
            Error = error
        };
    }

    public void Dispose() => _http.Dispose();

    public class DatasetsResource
    {
        private readonly BigqueryService _service;

        internal DatasetsResource(BigqueryService service) => _service = service;

        public virtual ListRequest List(string projectId) => new(_service, projectId);

        public class ListRequest
        {
            private readonly BigqueryService _service;
            private readonly string _projectId;

            internal ListRequest(BigqueryService service, string projectId)
            {
                _service = service;
                _projectId = projectId;
            }

            public virtual long? MaxResults { get; set; }

            public virtual string PageToken { get; set; }

            /// <summary>
            /// Only ExecuteAsync exists here and it sends only maxResults and pageToken, while the
            /// library's request also has a synchronous Execute and the All and Filter parameters.
            /// </summary>
            public async Task<DatasetList> ExecuteAsync(CancellationToken cancellationToken = default)
            {
                var query = new List<string>();
                if (MaxResults is { } max) query.Add("maxResults=" + max);
                if (!string.IsNullOrEmpty(PageToken)) query.Add("pageToken=" + Uri.EscapeDataString(PageToken));
                var path = $"projects/{Uri.EscapeDataString(_projectId)}/datasets" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
                var json = await _service.SendAsync(HttpMethod.Get, path, null, cancellationToken);
                return json.ToObject<DatasetList>()!;
            }
        }
    }
}
