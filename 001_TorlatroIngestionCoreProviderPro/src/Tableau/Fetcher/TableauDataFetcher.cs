/*
 * TableauDataFetcher signs in to Tableau with a personal access token, writes the server and site
 * details to the output folder, then runs the REST and metadata downloads at the same time. Fetch
 * is the entry point and sets the order: login first, because both clients need the token. The
 * metadata file is written next, and a single authenticated HttpClient is then shared by the REST
 * client and the metadata client. An image download summary is logged only after both downloads
 * finish.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Clients;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class TableauDataFetcher
{
    /// <summary>
    /// This version number goes into the sign-in path.
    /// </summary>
    private const string ApiVersion = "3.8";

    private readonly ILoggerFactory _loggerFactory;

    private readonly TableauConnectionOptions _connectionOptions;

    private readonly TableauProviderSettings _providerSettings;

    private readonly IProxyHttpClientFactory _httpFactory;

    private readonly string _outputPath;

    private readonly IIngestionLogger _ingestionLogger;

    public TableauDataFetcher(
        ILoggerFactory loggerFactory,
        TableauConnectionOptions connectionOptions,
        TableauProviderSettings providerSettings,
        string outputPath,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory httpFactory)
    {
        _loggerFactory = loggerFactory;
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
        _outputPath = outputPath;
        _ingestionLogger = ingestionLogger;
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// With null credentials, the client has no auth header, which is how Login calls the sign-in
    /// endpoint. Otherwise the token is sent in X-Tableau-Auth on every request. Each call adds
    /// headers to whatever client the factory returns, and sets a five-minute timeout.
    /// </summary>
    private HttpClient GetClient(TableauCredentials? tc)
    {
        var httpClient = _httpFactory.GetClient(null, null);
        if (tc != null)
        {
            httpClient.DefaultRequestHeaders.Add("X-Tableau-Auth", tc.Token);
        }

        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        httpClient.Timeout = TimeSpan.FromMinutes(5);

        return httpClient;
    }

    /// <summary>
    /// The JSON body is built by string interpolation from the token name, secret and site content
    /// URL. The response holds the site id, token and user id under "credentials".
    /// </summary>
    public async Task<TableauCredentials> Login()
    {
        var requestContent = $$"""
                               {
                                   "credentials": {
                                       "personalAccessTokenName": "{{_connectionOptions.TokenName}}",
                                       "personalAccessTokenSecret": "{{_connectionOptions.TokenSecret}}",
                                       "site": {
                                           "contentUrl": "{{_connectionOptions.SiteName}}"
                                       }
                                   }
                               }
                               """;

        var response = await GetClient(null).PostAsync(GetLoginPath(), new StringContent(requestContent, Encoding.UTF8, "application/json"));
        // The body is parsed before the status is checked, so a response body that is not JSON
        // throws here for any status.
        var obj = JObject.Parse(await response.Content.ReadAsStringAsync());
        TableauCredentials result;
        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                // On 200, the three values are read with null-forgiving access, so a missing path
                // throws a NullReferenceException.
                result = new TableauCredentials
                {
                    SiteId = obj["credentials"]!
                        ["site"]!
                        ["id"]!.Value<string>(),
                    Token = obj["credentials"]!
                        ["token"]!
                        .Value<string>(),
                    UserId = obj["credentials"]!
                        ["user"]!
                        ["id"]!
                        .Value<string>()
                };
                break;
            // A 401 and any other status both throw, with the parsed response body added to the
            // message; only the other-status case also includes the status code.
            case HttpStatusCode.Unauthorized:
                const string unauthorisedText = "Could not login to Tableau with provided credentials: ";
                throw new Exception(unauthorisedText + obj);
            default:
                const string errorText = "Could not login to Tableau with provided credentials - ";
                throw new Exception(errorText + response.StatusCode + ": " + obj);
        }

        return result;
    }

    /// <summary>
    /// This writes the host, site id and site name to server_site_metadata.json in the output
    /// folder, replacing any earlier file.
    /// </summary>
    private void SaveServerSiteMetadata(string? siteId)
    {
        var configMetadata = new ConfigMetadata
        {
            ServerHost = _connectionOptions.Host,
            SiteId = siteId,
            SiteName = _connectionOptions.SiteName
        };
        var metadataPath = Path.Combine(_outputPath, "server_site_metadata.json");
        File.WriteAllText(metadataPath, JsonConvert.SerializeObject(configMetadata));
    }

    public async Task Fetch()
    {
        var credentials = await Login();
        SaveServerSiteMetadata(credentials.SiteId);
        var httpClient = GetClient(credentials);
        // Host is asserted non-null here, so a null Host only shows up inside the clients.
        var restClient = new TableauRestClient(
            _loggerFactory.CreateLogger<TableauRestClient>(),
            _connectionOptions.Host!,
            httpClient,
            _outputPath,
            _providerSettings.DownloadImages,
            _ingestionLogger);
        var metadataClient = new TableauMetadataClient(
            _loggerFactory.CreateLogger<TableauMetadataClient>(),
            httpClient,
            restClient,
            _connectionOptions.Host!,
            _outputPath,
            _ingestionLogger);
        // Both downloads start before either is awaited. Task.WhenAll waits for both, and if one
        // fails it still waits for the other before throwing.
        Task[] downloadTasks =
        [
            metadataClient.DownloadSite(credentials.SiteId),
            restClient.DownloadSite(credentials.SiteId)
        ];
        await Task.WhenAll(downloadTasks);
        // This runs only after both downloads finish successfully.
        await restClient.LogImageDownloadSummary();
    }

    /// <summary>
    /// A Host value H gives "H/api/3.8/auth/signin". A Host ending in a slash gives a double slash.
    /// </summary>
    private string GetLoginPath()
    {
        return _connectionOptions.Host + "/api/" + ApiVersion + "/auth/signin";
    }
}
