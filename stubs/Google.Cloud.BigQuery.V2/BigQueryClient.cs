// Stand-in for Google.Cloud.BigQuery.V2.BigQueryClient and its builder: the calls the BigQuery provider makes (query,
// projects.list, datasets.get, models.list), done over the BigQuery REST API (v2) with the given Google credential, on
// the builder's HTTP client factory when one is given.
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2;
using Google.Apis.Bigquery.v2.Data;
using Google.Apis.Http;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.BigQuery.V2;

public class BigQueryClient : IDisposable
{
    private const int QueryWaitMilliseconds = 10_000;

    private BigQueryClient(string projectId, BigqueryService service)
    {
        ProjectId = projectId;
        Service = service;
    }

    /// <summary>The project jobs run in.</summary>
    public string ProjectId { get; }

    public BigqueryService Service { get; }

    internal static BigQueryClient Create(string projectId, GoogleCredential credential, IHttpClientFactory? httpClientFactory) =>
        new(projectId, new BigqueryService(credential, httpClientFactory));

    /// <summary>
    /// Runs a GoogleSQL query in <see cref="ProjectId"/> (jobs.query), waits for it to finish and reads every
    /// page of its rows.
    /// </summary>
    public async Task<BigQueryResults> ExecuteQueryAsync(string sql, IEnumerable<BigQueryParameter>? parameters,
        QueryOptions? queryOptions = null, CancellationToken cancellationToken = default)
    {
        if (parameters != null && parameters.Any())
            throw new NotSupportedException("Query parameters are not supported by this client.");

        var body = new JObject
        {
            ["query"] = sql,
            ["useLegacySql"] = false,
            ["timeoutMs"] = QueryWaitMilliseconds,
            ["formatOptions"] = new JObject { ["useInt64Timestamp"] = true }
        };
        if (queryOptions?.JobCreationMode == JobCreationMode.JobCreationOptional)
            body["jobCreationMode"] = "JOB_CREATION_OPTIONAL";

        var page = await Service.SendAsync(HttpMethod.Post, $"projects/{Escape(ProjectId)}/queries", body, cancellationToken);
        // An unfinished job, and each further page, is read through jobs.getQueryResults.
        while (page.Value<bool?>("jobComplete") == false)
            page = await Service.SendAsync(HttpMethod.Get, ResultsPath(page, null), null, cancellationToken);

        var schema = page["schema"]?.ToObject<TableSchema>() ?? new TableSchema { Fields = [] };
        var rows = new List<BigQueryRow>();
        while (true)
        {
            foreach (var row in page["rows"] as JArray ?? [])
                rows.Add(new BigQueryRow(schema, BigQueryValues.Row(schema.Fields, (JObject)row)));

            var token = (string?)page["pageToken"];
            if (string.IsNullOrEmpty(token))
                return new BigQueryResults(schema, rows);
            page = await Service.SendAsync(HttpMethod.Get, ResultsPath(page, token), null, cancellationToken);
        }
    }

    private static string ResultsPath(JObject page, string? pageToken)
    {
        var job = page["jobReference"] as JObject
            ?? throw new InvalidOperationException("BigQuery answered without a job reference to read the results from.");
        var path = $"projects/{Escape((string)job["projectId"]!)}/queries/{Escape((string)job["jobId"]!)}?timeoutMs={QueryWaitMilliseconds}&formatOptions.useInt64Timestamp=true";
        if ((string?)job["location"] is { Length: > 0 } location) path += "&location=" + Escape(location);
        if (pageToken != null) path += "&pageToken=" + Escape(pageToken);
        return path;
    }

    /// <summary>The projects the credential can list (projects.list), page by page.</summary>
    public async IAsyncEnumerable<BigQueryProject> ListProjectsAsync()
    {
        await foreach (var item in Pages("projects", "projects", CancellationToken.None))
            yield return new BigQueryProject((string?)item["projectReference"]?["projectId"] ?? (string)item["id"]!);
    }

    public async Task<BigQueryDataset> GetDatasetAsync(string projectId, string datasetId, GetDatasetOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var json = await Service.SendAsync(HttpMethod.Get, $"projects/{Escape(projectId)}/datasets/{Escape(datasetId)}", null, cancellationToken);
        return new BigQueryDataset(json.ToObject<Dataset>()!);
    }

    /// <summary>The models of one dataset (models.list), page by page.</summary>
    public async IAsyncEnumerable<BigQueryModel> ListModelsAsync(string projectId, string datasetId)
    {
        await foreach (var item in Pages($"projects/{Escape(projectId)}/datasets/{Escape(datasetId)}/models", "models", CancellationToken.None))
            yield return new BigQueryModel(item.ToObject<Model>()!);
    }

    private async IAsyncEnumerable<JObject> Pages(string path, string arrayName, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? token = null;
        do
        {
            var page = await Service.SendAsync(HttpMethod.Get, token == null ? path : $"{path}?pageToken={Escape(token)}", null, ct);
            foreach (var item in (page[arrayName] as JArray ?? []).OfType<JObject>())
                yield return item;
            token = (string?)page["nextPageToken"];
        } while (!string.IsNullOrEmpty(token));
    }

    private static string Escape(string value) => Uri.EscapeDataString(value);

    public void Dispose() => Service.Dispose();
}

/// <summary>Builds a client for a project with a credential and, when given, the factory of its HTTP clients.</summary>
public sealed class BigQueryClientBuilder
{
    public string ProjectId { get; set; }

    public GoogleCredential GoogleCredential { get; set; }

    public IHttpClientFactory? HttpClientFactory { get; set; }

    public Task<BigQueryClient> BuildAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(BigQueryClient.Create(ProjectId, GoogleCredential, HttpClientFactory));
}

/// <summary>Options of a query; only the job creation mode is read.</summary>
public sealed class QueryOptions
{
    public JobCreationMode? JobCreationMode { get; set; }
}

public enum JobCreationMode
{
    JobCreationOptional
}

/// <summary>A query parameter. The provider sends none.</summary>
public sealed class BigQueryParameter
{
}

/// <summary>Options of datasets.get. The provider passes none.</summary>
public sealed class GetDatasetOptions
{
}

public sealed class BigQueryProject(string projectId)
{
    public string ProjectId { get; } = projectId;
}

public sealed class BigQueryDataset(Dataset resource)
{
    public Dataset Resource { get; } = resource;
}

public sealed class BigQueryModel(Model resource)
{
    public Model Resource { get; } = resource;
}
