/*
 * Pulls dbt Cloud metadata over HTTP, using the REST API for projects, environments and jobs and a
 * GraphQL endpoint for caller-supplied queries. FetchProviderSpecific has to run before
 * FetchQuery: it fills the project, environment and job id lists in that order, and each step
 * loops over the ids stored by the step before. FetchQuery then sends one GraphQL request per
 * stored job id. REST lists are read page by page through PaginateDownload, which applies an
 * optional name regex and a pagination guard. Each public method checks its target URL with
 * SsrfGuard before creating a client.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Dbt;

public sealed class DbtProvider : IJsonQueryProvider
{
    public const string Key = "core_dbt";
    public const string HttpClientKey = "dbt_client";
    public const string Version = "1.0.0";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DbtConnectionOptions _connectionOptions;
    private readonly DbtProviderSettings _providerSettings;
    private readonly ProviderIngestionLog _ingestionLog;

    public bool UseSystemJson => false;

    /// <summary>
    /// These id lists start empty, so until FetchProviderSpecific has run, GetEnvironments, GetJobs
    /// and FetchQuery loop over nothing and FetchQuery yields no results.
    /// </summary>
    private IReadOnlyCollection<string> _projectIds = [];
    private IReadOnlyCollection<string> _environmentIds = [];
    private IReadOnlyCollection<string> _jobIds = [];

    public DbtProvider(
        IHttpClientFactory httpClientFactory,
        DbtConnectionOptions connectionOptions,
        DbtProviderSettings providerSettings,
        IIngestionLogger ingestionLogger,
        ILogger<DbtProvider>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
        // Falls back to NullLogger when no logger is given, so _ingestionLog always has one to
        // write to.
        _ingestionLog = new ProviderIngestionLog(ingestionLogger, logger ?? NullLogger<DbtProvider>.Instance, "dbt");
    }

    public async Task TestConnection(CancellationToken cancellationToken)
    {
        await SsrfGuard.ValidateAsync(ConfiguredUrl.WithHttpsDefault(_connectionOptions.ApiUrl), cancellationToken);
        var httpClient = _httpClientFactory.CreateClient(HttpClientKey);
        try
        {
            // The accounts endpoint serves only as a probe, so nothing in the response body is
            // used beyond its success status.
            var restUrl = GetRestUrl("api/v3/accounts/", _connectionOptions.ApiUrl);

            var request = new HttpRequestMessage(HttpMethod.Get, restUrl)
            {
                Content = JsonContent.Create(new { })
            };

            AddHeaders(request);
            request.Options.Set(LoggingRetryHttpHandler.BoundResponseReadOption, true);
            // Starts empty so the wrapped exception message can still be built when SendAsync
            // throws before any body is read.
            var content = string.Empty;

            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken);

                // The body is read before EnsureSuccessStatusCode, so the server's error text for
                // a failed status ends up in the thrown message.
                content = await response.Content.ReadAsStringAsync(cancellationToken);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                throw new Exception($"Cannot open connection to DBT api: {e.Message} - {content}", e);
            }
        }
        finally
        {
            httpClient?.Dispose();
        }
    }

    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        // The GraphQL URL is checked once here and reused for every job request below.
        await SsrfGuard.ValidateAsync(GetGraphqlUrl());
        var httpClient = _httpClientFactory.CreateClient(HttpClientKey);
        try
        {
            foreach (var jobId in _jobIds)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, GetGraphqlUrl());
                // Copies the configured variables for each request, so adding jobId never changes
                // the settings. Because TryAdd keeps an existing key, a "jobId" already present in
                // Variables is sent for every job in place of the loop's id.
                var variables = new Dictionary<string, object>(_providerSettings.Variables);
                variables.TryAdd("jobId", jobId);
                // Json serialization is less error-prone
                request.Content = JsonContent.Create(new
                {
                    query,
                    variables
                });

                // Each iteration waits for its own response, so results stream to the caller one
                // job at a time.
                yield return await SendRequest(httpClient, request);
            }
        }
        finally
        {
            httpClient?.Dispose();
        }
    }

    public async IAsyncEnumerable<(string, JToken)> FetchProviderSpecific()
    {
        await SsrfGuard.ValidateAsync(ConfiguredUrl.WithHttpsDefault(_connectionOptions.ApiUrl));
        var httpClient = _httpClientFactory.CreateClient(HttpClientKey);
        try
        {
            // sequence is important because of relationship between providerIds
            yield return ("core_dbt_api_projects", await GetProjects(httpClient));
            yield return ("core_dbt_api_environments", await GetEnvironments(httpClient));
            yield return ("core_dbt_api_jobs", await GetJobs(httpClient));
        }
        finally
        {
            httpClient?.Dispose();
        }
    }

    private async Task<JArray> GetProjects(HttpClient httpClient)
    {
        // Pages are requested 100 at a time, starting from the offset PaginateDownload passes in.
        // Projects are kept only when their "name" matches ProjectFilterRegexp, if one is set.
        var projects = await PaginateDownload(
            (count) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get,
                    GetRestUrl($"/api/v3/accounts/{_providerSettings.AccountId}/projects/", _connectionOptions.ApiUrl,
                        [
                            ("offset", count),
                            ("limit", 100)
                        ]));
                return SendRequest(httpClient, request);
            }, "$.data", _providerSettings.ProjectFilterRegexp, "projects");

        // Ids are taken only from the filtered projects, and a project without an id is dropped.
        // These ids drive GetEnvironments.
        _projectIds = projects
            .SelectTokens("$.[*].id")
            .Select(x => x.Value<string>())
            .Where(x => x != null)
            .Cast<string>()
            .ToList();

        return projects;
    }

    private async Task<JArray> GetEnvironments(HttpClient httpClient)
    {
        var environments = new JArray();

        foreach (var projectId in _projectIds)
        {
            var subEnvironments = await PaginateDownload(
                (count) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get,
                        GetRestUrl(
                            $"/api/v3/accounts/{_providerSettings.AccountId}/projects/{projectId}/environments/",
                            _connectionOptions.ApiUrl,
                            DbtType.AddOptional(new[]
                                {
                                    ("offset", (object)count),
                                    ("limit", 100)
                                },
                                _providerSettings.ScanOnlyProductionDeploymentType,
                                () => ("deployment_type", "production"))
                        ));
                    return SendRequest(httpClient, request);
                }, "$.data", _providerSettings.EnvironmentFilterRegexp, "environments");
            // JArray.Merge concatenates arrays by default, so the environments of all projects end
            // up in one flat array.
            environments.Merge(subEnvironments);
        }

        _environmentIds = environments
            .SelectTokens("$.[*].id")
            .Select(x => x.Value<string>())
            .Where(x => x != null)
            .Cast<string>()
            .ToList();
        return environments;
    }

    private async Task<JToken> GetJobs(HttpClient httpClient)
    {
        var jobs = new JArray();
        foreach (var environmentId in _environmentIds)
        {
            // Jobs come from the v2 API and are fetched in one paginated download per environment
            // id, using the environment_id query parameter.
            var subJobs = await PaginateDownload(
                (count) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get,
                        GetRestUrl("/api/v2/accounts/" + _providerSettings.AccountId + "/jobs/",
                            _connectionOptions.ApiUrl,
                            [
                                ("offset", count),
                                ("limit", 100),
                                ("environment_id", environmentId)
                            ]));
                    return SendRequest(httpClient, request);
                }, "$.data", _providerSettings.JobFilterRegexp, "jobs");
            jobs.Merge(subJobs);
        }

        _jobIds = jobs
            .SelectTokens("$.[*].id")
            .Select(x => x.Value<string>())
            .Where(x => x != null)
            .Cast<string>()
            .ToList();

        return jobs;
    }

    /// <summary>
    /// Calls request with a running offset until a page has no data, has no pagination block,
    /// reaches total_count, or the guard stops it. Worked example: count 100 and total_count 250
    /// gives offsets 0, 100 and 200. The third page returns 50 items, and since 200 + 50 &gt;= 250
    /// the loop stops after three requests.
    /// </summary>
    private async Task<JArray> PaginateDownload(Func<int, Task<JToken>> request, string jsonDataPath, string regexp, string endpoint)
    {
        var result = new JArray();

        // A blank pattern means no filtering. With a pattern set, any item lacking a string "name"
        // is dropped.
        var regex = string.IsNullOrWhiteSpace(regexp) ? null : TenantPattern.Compile(regexp);

        var guard = new PaginationGuard(endpoint, "0");
        var offset = 0;
        while (true)
        {
            var download = await request(offset);
            var pagination = download.SelectToken("extra.pagination")?.ToObject<Pagination>();
            var jArray = download.SelectToken(jsonDataPath);

            // A response without the data path ends the download, and nothing from that page is
            // added.
            if (jArray == null)
            {
                break;
            }

            var pageItemCount = 0;
            foreach (var token in jArray)
            {
                // The count covers every item on the page, before filtering, because the guard
                // judges page size and not matches.
                pageItemCount++;
                if (regex == null)
                {
                    result.Add(token);
                    continue;
                }

                var projectName = token.Value<string>("name");
                if (projectName != null && regex.IsMatch(projectName))
                {
                    result.Add(token);
                }
            }

            // A page with no extra.pagination block is treated as the only page.
            if (pagination == null)
            {
                break; // here we consider there is no pagination simple because only these configs part of the queries for APIs are really supported
            }

            // Adding as long keeps offset + Count from overflowing int before the comparison with
            // TotalCount.
            var nextOffset = (long)offset + pagination.Count;
            if (nextOffset >= pagination.TotalCount)
            {
                break;
            }

            // Math.Max keeps the cursor handed to the guard from moving backwards when Count is
            // negative. With a Count of 0, the guard sees the same cursor again.
            var nextCursor = Math.Max(nextOffset, offset);
            var verdict = guard.Next(pageItemCount, nextCursor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (verdict != PageVerdict.Continue)
            {
                // Any verdict other than Continue goes to ThrowIfStopped. If that call returns,
                // the loop ends and keeps the items gathered so far.
                await _ingestionLog.ThrowIfStopped(guard, verdict);
                break;
            }

            // The cast back to int holds, since nextOffset is below TotalCount, which is itself an
            // int.
            offset = (int)nextOffset;
        }

        return result;
    }

    /// <summary>
    /// The readers are disposed only after LoadAsync has completed.
    /// </summary>
    private static async Task<JToken> LoadFromStreamAsync(Stream s)
    {
        using var streamReader = new StreamReader(s);
        using var reader = new JsonTextReader(streamReader);
        return await JToken.LoadAsync(reader);
    }

    /// <summary>
    /// The status is checked before parsing, so a failed response throws rather than being parsed
    /// as JSON.
    /// </summary>
    private async Task<JToken> SendRequest(HttpClient httpClient, HttpRequestMessage request)
    {
        AddHeaders(request);
        request.Options.Set(LoggingRetryHttpHandler.BoundResponseReadOption, true);
        var response = await httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await LoadFromStreamAsync(await response.Content.ReadAsStreamAsync());
    }

    private void AddHeaders(HttpRequestMessage request)
    {
        request.Headers.Add("Authorization", "Bearer " + _connectionOptions.AuthToken);
        request.Headers.Add("Accept", "application/json");
    }

    /// <summary>
    /// Setting Path replaces any path already in apiUrl. Query values are written with their
    /// default string form and are not URL-encoded.
    /// </summary>
    internal static string GetRestUrl(string api, string apiUrl,
        IEnumerable<(string, object)>? queryParams = null)
    {
        var uriBuilder = new UriBuilder(ConfiguredUrl.WithHttpsDefault(apiUrl)) { Path = api };
        if (queryParams != null)
        {
            uriBuilder.Query = $"?{string.Join("&", queryParams.Select(x => $"{x.Item1}={x.Item2}"))}";
        }

        return uriBuilder.Uri.AbsoluteUri;
    }

    internal string GetGraphqlUrl()
    {
        // Map Torlatro's site.api_url for a dbt Cloud account (https://<tenant>.getdbt.com)
        // to its GraphQL Metadata API (https://<tenant>.metadata.getdbt.com/graphql).
        // An explicitly configured graphql_url always wins — including when it differs
        // from site.api_url within the same tenant domain (a multi-region account with
        // its API on one host and metadata on another).
        if (!string.IsNullOrWhiteSpace(_connectionOptions.GraphqlUrl))
        {
            var explicitBuilder = new UriBuilder(ConfiguredUrl.WithHttpsDefault(_connectionOptions.GraphqlUrl!));
            var trimmed = explicitBuilder.Path.TrimEnd('/');
            explicitBuilder.Path = trimmed.EndsWith("/graphql", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + "/graphql";
            return explicitBuilder.Uri.AbsoluteUri;
        }

        var tenantUrl = new Uri(ConfiguredUrl.WithHttpsDefault(_connectionOptions.ApiUrl));
        var metadataBuilder = new UriBuilder(tenantUrl.Scheme, $"metadata.{tenantUrl.Host}", tenantUrl.Port, "/graphql");
        return metadataBuilder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Maps the extra.pagination block, and missing fields default to 0. With a total_count of 0,
    /// PaginateDownload stops after the first page.
    /// </summary>
    class Pagination
    {
        [JsonProperty("count")] public int Count { get; init; }

        [JsonProperty("total_count")] public int TotalCount { get; init; }
    }
}
