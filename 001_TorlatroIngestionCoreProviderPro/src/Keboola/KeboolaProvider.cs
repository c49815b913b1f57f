/*
 * Connects to the Keboola management, storage and jobs APIs, checks credentials and endpoint
 * reachability, and streams project metadata as keyed JSON envelopes. There are two authentication
 * paths. With an organization token, it lists members, the projects that pass a name filter, and
 * each project's users, then creates a short-lived token for each project. Without one, it uses
 * the configured project tokens. For each project it reads dev branches, buckets and their tables,
 * components, per-configuration versions and jobs, and optionally lineage, yielding each result as
 * soon as it is read. All data reads go through SendRequest, which retries with fixed delays and
 * parses bodies with Newtonsoft.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;

namespace Torlatro.Ingestion.Core.Provider.Providers.Keboola;

public sealed class KeboolaProvider(
    ILogger<KeboolaProvider> logger,
    IHttpClientFactory httpClientFactory,
    KeboolaConnectionOptions connectionOptions,
    KeboolaProviderSettings providerSettings,
    SensitiveLoggingOptions? sensitiveLogging = null
    ) : IJsonQueryProvider
{
    public const string Key = "core_keboola";
    public const string Version = "1.0.0";
    /// <summary>
    /// Name of the client requested from the factory in both TestConnection and
    /// FetchProviderSpecific.
    /// </summary>
    public const string HttpClientKey = "keboola_client";
    private readonly SensitiveLoggingOptions? _sensitiveLogging = sensitiveLogging;

    // Version and job history is read in a single window of the most recent entries per configuration.
    private const int ConfigHistoryWindow = 100;

    /// <summary>
    /// Returns false; every value this provider yields is a Newtonsoft JToken.
    /// </summary>
    public bool UseSystemJson => false;

    /// <summary>
    /// Any exception is retried after waits of 1, 5 and 10 seconds, so one request gets at most
    /// four attempts and about 16 seconds of waiting before the last failure escapes.
    /// </summary>
    private readonly AsyncPolicy _retry = Policy
        .Handle<Exception>()
        .WaitAndRetryAsync([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)]);

    /// <summary>
    /// Verify that credentials are given, then check that URLs are for a supported API and works.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <exception cref="InvalidOperationException">Thrown when no credentials were provided.</exception>
    /// <exception cref="Exception">Thrown when the connection fails.</exception>
    public async Task TestConnection(CancellationToken cancellationToken)
    {
        // Credentials are checked before URL validation, so a missing token fails without any
        // network call.
        EnsureCredentialsConfigured();

        await ValidateUrlsAsync(cancellationToken);

        using var httpClient = httpClientFactory.CreateClient(HttpClientKey);

        // An organization token takes precedence: when it is set, configured project tokens are
        // not tested.
        if (!string.IsNullOrWhiteSpace(connectionOptions.OrganizationToken))
        {
            await TestOrganizationTokenConnection(httpClient, cancellationToken);
            return;
        }

        await TestProjectTokensConnection(httpClient, cancellationToken);
    }

    /// <summary>
    /// Reject a connection with neither authentication path present up front, rather than waiting for the
    /// first downstream HTTP call to fail.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when no organization and no project tokens were supplied.</exception>
    private void EnsureCredentialsConfigured()
    {
        // The same precedence as in TestConnection: once an organization token and id are present,
        // the project list is not inspected.
        if (!string.IsNullOrWhiteSpace(connectionOptions.OrganizationToken))
        {
            if (string.IsNullOrWhiteSpace(connectionOptions.OrganizationId))
            {
                throw new InvalidOperationException("Keboola connection with an organization token also requires an organization id.");
            }

            return;
        }

        if (connectionOptions.Projects == null || connectionOptions.Projects.Count <= 0)
        {
            throw new InvalidOperationException("Keboola connection requires an organization token or at least one project token, but none is configured.");
        }

        // All token-less projects are gathered so one error names them all; projects A and B
        // without tokens give "Keboola projects without a token: A, B."
        var projectWithoutToken = connectionOptions.Projects.Where(project => string.IsNullOrWhiteSpace(project.Token)).Select(project => project.Name).ToList();
        if (projectWithoutToken.Count > 0)
        {
            throw new InvalidOperationException($"Keboola projects without a token: {string.Join(", ", projectWithoutToken)}.");
        }
    }

    private async Task TestOrganizationTokenConnection(HttpClient httpClient, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, GetApiUrl("manage/tokens/verify")).AddOrganizationHeaders(connectionOptions.OrganizationToken!);

        try
        {
            var response = await httpClient.SendAsync(request, cancellationToken);
            // The body goes to the debug logging step before the status check, because the check
            // throws on failure.
            await response.LogErrorBodyAtDebugAsync("Keboola", logger, _sensitiveLogging, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception, and its message is repeated
            // in the new one.
            throw new Exception($"Cannot open connection to Keboola api with organization token: {ex.Message}", ex);
        }
    }

    private async Task TestProjectTokensConnection(HttpClient httpClient, CancellationToken cancellationToken)
    {
        // Projects is non-null here because EnsureCredentialsConfigured rejects a missing list
        // when no organization token is set. Projects are verified one after another, and the
        // first failure stops the loop.
        foreach (var projectToken in connectionOptions.Projects!)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, GetApiUrl("v2/storage/tokens/verify")).AddProjectHeaders(projectToken.Token);

            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken);
                await response.LogErrorBodyAtDebugAsync("Keboola", logger, _sensitiveLogging, cancellationToken);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new Exception($"Cannot open connection to Keboola api for project {projectToken.Name}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Keboola has no query surface; the metadata is read through <see cref="FetchProviderSpecific"/>, so this yields nothing.
    /// </summary>
    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        // The await keeps this an async iterator that completes without yielding any element.
        await Task.CompletedTask;

        yield break;
    }

    /// <summary>
    /// Discover and fetch the Keboola metadata graph, returned as entity-keyed envelopes.
    /// Tables carry their bucket id and versions their component and configuration ids beside the project key.
    /// </summary>
    public async IAsyncEnumerable<(string, JToken)> FetchProviderSpecific()
    {
        EnsureCredentialsConfigured();

        await ValidateUrlsAsync();

        using var httpClient = httpClientFactory.CreateClient(HttpClientKey);

        // Each entry pairs a project key with a deferred token source. In organization mode, a
        // project's token is only created when the loop below reaches that project.
        var tokens = new List<(string, Func<Task<string>>)>();
        if (!string.IsNullOrWhiteSpace(connectionOptions.OrganizationToken))
        {
            // Organization-level data (members, projects, then users per project) is yielded
            // before any per-project storage data.
            var member = await GetMembers(httpClient);
            yield return member;

            var (project, projectIds) = await GetProjects(httpClient);
            yield return ("core_keboola_project", project);

            foreach (var projectId in projectIds)
            {
                var projectUsers = await GetProjectUsers(httpClient, projectId);
                yield return ("core_keboola_user", Wrap(projectId, projectUsers));

                // Each foreach iteration has its own projectId variable, so every deferred call
                // creates a token for its own project.
                tokens.Add((projectId, () => GetProjectToken(httpClient, projectId)));
            }
        }
        else
        {
            // In project-token mode, the key is the configured numeric id as a string, and the
            // token is wrapped in an already completed task.
            tokens.AddRange(connectionOptions.Projects!.Select<KeboolaConnectionOptions.ProjectToken, (string, Func<Task<string>>)>(project => (project.Id.ToString(), () => Task.FromResult(project.Token))));
        }

        foreach (var (project, tokenProvider) in tokens)
        {
            logger.LogInformation("Processing project {KeboolaProject}", project);

            // In organization mode this is a POST that creates a fresh project token.
            var token = await tokenProvider();
            var devBranches = await GetDevBranches(httpClient, token);
            yield return ("core_keboola_branch", Wrap(project, devBranches));

            var (buckets, bucketIds) = await GetBuckets(httpClient, token);
            yield return ("core_keboola_bucket", Wrap(project, buckets));

            logger.LogInformation("Processing project {KeboolaProject} buckets", project);

            // Tables are requested once per bucket id, so the number of calls grows with the
            // bucket count.
            foreach (var id in bucketIds)
            {
                var tables = await GetTables(httpClient, token, id);
                yield return ("core_keboola_table", WrapBucket(project, id, tables));
            }

            var (components, configurations) = await GetComponents(httpClient, token);
            yield return ("core_keboola_component", Wrap(project, components));

            logger.LogInformation("Processing project {KeboolaProject} configurations", project);

            // Each configuration is a (componentId, configurationId) pair and costs two requests:
            // versions, then jobs.
            foreach (var config in configurations)
            {
                var versions = await GetVersions(httpClient, token, config);
                WarnWhenHistoryWindowFilled(project, config, "core_keboola_version", versions);
                yield return ("core_keboola_version", WrapVersion(project, config.Item1, config.Item2, versions));

                var jobs = await GetJobs(httpClient, token, config);
                WarnWhenHistoryWindowFilled(project, config, "core_keboola_job", jobs);
                yield return ("core_keboola_job", Wrap(project, jobs));
            }

            // Lineage is only read when enabled in the settings, and the project key is used as
            // the lineage project id.
            if (providerSettings.IncludeLineage)
            {
                var lineage = await GetLineage(httpClient, token, project);
                yield return ("core_keboola_lineage", Wrap(project, lineage));
            }
        }
    }

    /// <summary>
    /// A history response that filled the whole window may have dropped its older entries, so a warning is logged.
    /// </summary>
    private void WarnWhenHistoryWindowFilled(string project, (string, string) config, string historyKind, JToken history)
    {
        // Only array responses are checked. With a window of 100, a response of exactly 100
        // entries triggers the warning even if no older entries exist.
        if (history is JArray entries && entries.Count >= ConfigHistoryWindow)
        {
            logger.LogWarning(
                "Keboola project {KeboolaProject} component {KeboolaComponent} configuration {KeboolaConfiguration}: {KeboolaHistoryKind} history reached the {KeboolaHistoryWindow}-entry window, older entries were not read",
                project,
                config.Item1,
                config.Item2,
                historyKind,
                ConfigHistoryWindow);
        }
    }

    private async Task<JToken> GetJobs(HttpClient httpClient, string token, (string, string) config)
    {
        // Newest-first, a single window read: a response that fills the window means the tail was not read.
        var url = GetJobsUrl("search/jobs", [("config", config.Item2), ("offset", 0), ("limit", ConfigHistoryWindow), ("sortBy", "startTime"), ("sortOrder", "desc")]);

        return await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));
    }

    private async Task<JToken> GetVersions(HttpClient httpClient, string token, (string, string) config)
    {
        var result = new JArray();

        // The versions path always targets the default branch, so dev-branch versions are not
        // included.
        var url = GetApiUrl($"v2/storage/branch/default/components/{config.Item1}/configs/{config.Item2}/versions", [("include", "name,description,configuration"), ("offset", 0), ("limit", ConfigHistoryWindow)]);

        // A single window read: a configuration at the cap may have lost its tail.
        var versions = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));

        // When the response is an array, Merge appends its items to the new array, so the caller
        // receives a JArray.
        result.Merge(versions);

        return result;
    }

    private async Task<(JToken, IReadOnlyCollection<(string, string)>)> GetComponents(HttpClient httpClient, string token)
    {
        var url = GetApiUrl("v2/storage/branch/default/components", [("include", "configuration,rows,state")]);

        var components = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));

        var configurations = new List<(string, string)>();

        // Components without a string id are skipped entirely, and configuration entries without
        // an id are dropped by OfType. For example, component c1 with configurations 1 and 2 adds
        // (c1, 1) and (c1, 2).
        foreach (var component in components)
        {
            var componentId = component.Value<string>("id");
            if (componentId == null)
            {
                continue;
            }

            var componentConfigurations = component.SelectToken("configurations");

            if (componentConfigurations != null)
            {
                configurations.AddRange(componentConfigurations.Select(t => t.Value<string>("id")).OfType<string>().Select(x => (componentId, x)));
            }
        }

        // The raw components response is returned unchanged; the pairs only drive the version and
        // job reads.
        return (components, configurations);
    }

    private async Task<JToken> GetDevBranches(HttpClient httpClient, string token)
    {
        var url = GetApiUrl("v2/storage/dev-branches");

        return await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));
    }

    private async Task<JToken> GetTables(HttpClient httpClient, string token, string id)
    {
        var url = GetApiUrl($"v2/storage/buckets/{id}/tables", [("include", "columns,metadata,columnMetadata,sourceMetadata")]);

        return await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));
    }

    private async Task<(JToken, IReadOnlyCollection<string>)> GetBuckets(HttpClient httpClient, string token)
    {
        var url = GetApiUrl("v2/storage/buckets", [("include", "metadata,linkedBuckets")]);

        var buckets = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));

        var ids = new List<string>();

        // A bucket without an id stays in the returned response but gets no tables request.
        foreach (var bucket in buckets)
        {
            var id = bucket.Value<string>("id");
            if (id != null)
            {
                ids.Add(id);
            }
        }

        return (buckets, ids);
    }

    private async Task<(string, JToken)> GetMembers(HttpClient httpClient)
    {
        var url = GetApiUrl($"manage/organizations/{connectionOptions.OrganizationId}/users");

        logger.LogInformation("Processing members: {KeboolaUrl}", url);

        var members = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddOrganizationHeaders(connectionOptions.OrganizationToken!));

        return ("core_keboola_member", members);
    }

    private async Task<JToken> GetLineage(HttpClient httpClient, string token, string projectId)
    {
        // The lineage host is derived by replacing every "connection." in the built URL with
        // "ai.", so a host starting with connection. is turned into one starting with ai. The
        // boolean formats as columns=True, and the project filter is the key prefixed with PRJ/.
        var url = GetApiUrl("omnisearch/v1/lineage/tables", [("project", "PRJ/" + projectId), ("columns", true)]).Replace("connection.", "ai.");

        logger.LogInformation("Processing lineage: {KeboolaUrl}", url);

        return await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddProjectHeaders(token));
    }

    private async Task<(JToken, IReadOnlyCollection<string>)> GetProjects(HttpClient httpClient)
    {
        var url = GetApiUrl($"manage/organizations/{connectionOptions.OrganizationId}/projects");

        logger.LogInformation("Processing projects: {KeboolaUrl}", url);

        var projects = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddOrganizationHeaders(connectionOptions.OrganizationToken!));

        // An empty or whitespace filter lets every project through.
        var regex = string.IsNullOrWhiteSpace(providerSettings.ProjectsFilterRegexp) ? null : TenantPattern.Compile(providerSettings.ProjectsFilterRegexp);

        var array = new JArray();
        var projectIds = new List<string>();

        foreach (var token in projects)
        {
            if (regex == null)
            {
                array.Add(token);
                AddFilteredProject(token);
                continue;
            }

            var name = token.Value<string>("name");

            // Once a filter is set, projects without a name are excluded.
            if (name != null && regex.IsMatch(name))
            {
                array.Add(token);
                AddFilteredProject(token);
            }
        }

        return (array, projectIds);

        // A project that passes the filter but has no id is still in the returned array, but gets
        // no users, token or storage reads.
        void AddFilteredProject(JToken token)
        {
            var assetId = token.Value<string>("id");
            if (assetId != null)
            {
                projectIds.Add(assetId);
            }
        }
    }

    private async Task<JToken> GetProjectUsers(HttpClient httpClient, string projectId)
    {
        var url = GetApiUrl($"manage/projects/{projectId}/users");

        return await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Get, url).AddOrganizationHeaders(connectionOptions.OrganizationToken!));
    }

    private async Task<string> GetProjectToken(HttpClient httpClient, string projectId)
    {
        var url = GetApiUrl($"manage/projects/{projectId}/tokens");

        // The POST body asks for a token that expires after 3600 seconds, one hour. The body is
        // built inside the factory, so each retry attempt sends its own content.
        var dict = await SendRequest(httpClient, () => new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(new
        {
            description = "Torlatro Ingestion Token",
            canManageBuckets = true,
            canManageTokens = true,
            canReadAllFileUploads = true,
            canPurgeTrash = true,
            expiresIn = 3600
        }) }.AddOrganizationHeaders(connectionOptions.OrganizationToken!));

        // A response without a token field yields an empty string.
        return dict.Value<string>("token") ?? string.Empty;
    }

    private async Task<JToken> SendRequest(HttpClient httpClient, Func<HttpRequestMessage> createRequest)
    {
        return await _retry.ExecuteAsync(async () =>
        {
            // A new message is created per attempt because an HttpRequestMessage cannot be sent
            // twice.
            var request = createRequest();

            var response = await httpClient.SendAsync(request);
            // A non-success status throws inside the policy, so it is retried like a network
            // error.
            response.EnsureSuccessStatusCode();

            return await LoadFromStreamAsync(await response.Content.ReadAsStreamAsync());
        });
    }

    private static async Task<JToken> LoadFromStreamAsync(Stream s)
    {
        // Disposing the readers after the load also disposes the response stream. The load is
        // awaited first, so the stream is never disposed while still being read.
        using var sr = new StreamReader(s);
        using var jsonTextReader = new JsonTextReader(sr);

        return await JToken.LoadAsync(jsonTextReader);
    }

    // Validates first the api endpoint, then the distinct jobs endpoint when it was supplied.
    private async Task ValidateUrlsAsync(CancellationToken ct = default)
    {
        // The same https default as in GetRestUrl is applied, so validation sees the URL in the
        // form used for requests.
        await SsrfGuard.ValidateAsync(ConfiguredUrl.WithHttpsDefault(connectionOptions.ApiUrl), ct);

        if (!string.IsNullOrWhiteSpace(connectionOptions.JobsUrl))
        {
            await SsrfGuard.ValidateAsync(ConfiguredUrl.WithHttpsDefault(connectionOptions.JobsUrl), ct);
        }
    }

    private string GetApiUrl(string api, IEnumerable<(string, object)>? queryParams = null)
    {
        return GetRestUrl(api, connectionOptions.ApiUrl, queryParams);
    }

    private string GetJobsUrl(string api, IEnumerable<(string, object)>? queryParams = null)
    {
        // A jobs URL that is only whitespace counts as absent, matching the check in
        // ValidateUrlsAsync.
        if (!string.IsNullOrWhiteSpace(connectionOptions.JobsUrl))
        {
            return GetRestUrl(api, connectionOptions.JobsUrl, queryParams);
        }

        // Without a jobs endpoint the jobs API is asked on the API URL.
        return GetApiUrl(api, queryParams);
    }

    internal static string GetRestUrl(string api, string url, IEnumerable<(string, object)>? queryParams = null)
    {
        // Setting Path replaces the whole path, so any path in the configured base URL is dropped
        // and only scheme, host and port are kept.
        var builder = new UriBuilder(ConfiguredUrl.WithHttpsDefault(url))
        {
            Path = api
        };

        if (queryParams != null)
        {
            // Values are formatted with their default string form and joined in the given order.
            // For example, [("offset", 0), ("limit", 100)] gives offset=0&limit=100.
            builder.Query = "?" + string.Join("&", queryParams.Select(x => $"{x.Item1}={x.Item2}"));
        }

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// The basic envelope holds the project key under "key" and the raw response under "content".
    /// </summary>
    private static JObject Wrap(string contentKey, JToken content)
    {
        return new JObject { { "key", contentKey }, { "content", content } };
    }

    // Tables carry their bucket id beside the project key.
    private static JObject WrapBucket(string projectId, string bucketId, JToken content)
    {
        // Tables add their bucket id to the envelope, so tables from different buckets in one
        // project remain distinguishable.
        return new JObject { { "key", projectId }, { "bucketId", bucketId }, { "content", content } };
    }

    private static JObject WrapVersion(string contentKey, string component, string config, JToken content)
    {
        // Version envelopes carry both the component and configuration ids, because the versions
        // response itself is read per configuration.
        return new JObject { { "key", contentKey }, { "componentId", component }, { "configurationId", config }, { "content", content } };
    }
}
