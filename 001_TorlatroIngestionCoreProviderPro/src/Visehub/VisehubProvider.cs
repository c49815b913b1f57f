/*
 * Builds a Visehub DMW API client from the connection options and uses it either to check
 * connectivity or to run a full harvest. Both TestConnection and FetchDataFromApis go through
 * CreateClient first, so host, key, site and report client id are checked before any request is
 * made. TestConnection reads the site list and confirms the configured site is among the listed
 * domains. FetchDataFromApis creates an "out" folder and passes the client to VisehubProcessor,
 * returning its message type and file path pairs.
 */
using System.Net.Http;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// Visehub data management warehouse connector. It drives the Visehub Explorer API on the configured
/// DMW host for the configured site and hands the harvesting to VisehubProcessor.
/// </summary>
public sealed class VisehubProvider : IJsonLiteProvider
{
    public const string Key = "core_visehub_dmw";
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly VisehubConnectionOptions _connectionOptions;
    private readonly VisehubSettings _settings;
    private readonly IIngestionLogger _ingestionLogger;

    /// <summary>Wall-clock source; falls back to the system clock when not set.</summary>
    internal Func<DateTimeOffset>? UtcNowOverride { get; init; }

    public VisehubProvider(
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        VisehubConnectionOptions connectionOptions,
        VisehubSettings settings,
        IIngestionLogger? ingestionLogger = null)
    {
        _loggerFactory = loggerFactory;
        _httpClientFactory = httpClientFactory;
        _connectionOptions = connectionOptions;
        _settings = settings;
        // A null logger is replaced with EmptyIngestionLogger, so the processor always receives a
        // non-null logger.
        _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
    }

    public int BatchSize => 0;

    public async Task TestConnection(CancellationToken ct)
    {
        var client = await CreateClient(ct);

        var sites = VisehubProcessor.ListRows(
            "reports/sites/", await FetchOrFail(client, "reports/sites/", ct));
        // A site matches only when its "domain" is a JSON string equal to client.Site under
        // ordinal string equality; a missing or non-string domain never matches.
        if (!sites.Any(s => s["domain"]?.Type == JTokenType.String && (string)s["domain"]! == client.Site))
        {
            // The message lists every domain returned. For example, with Site "prod" and domains
            // main and test it reads "... no site 'prod' (sites: main, test)".
            throw new VisehubScanException(
                $"DMW answered, but the API key sees no site '{client.Site}' (sites: "
                + string.Join(", ", sites.Select(s => VisehubValues.Str(s["domain"]))) + ")");
        }
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        // CreateDirectory does nothing if the folder already exists, so repeated runs into the
        // same working folder do not fail here.
        Directory.CreateDirectory(outPath);

        // CancellationToken.None is passed throughout, so a harvest started here cannot be
        // cancelled through this method.
        var client = await CreateClient(CancellationToken.None);
        var processor = new VisehubProcessor(
            client,
            _connectionOptions.EffectiveReportClientId,
            _connectionOptions.MinSapObjects,
            outPath,
            _loggerFactory.CreateLogger<VisehubProcessor>(),
            _ingestionLogger);
        return await processor.Process(CancellationToken.None);
    }

    /// <summary>Fetches a required endpoint; maps the typed "not there" exception onto scan failure.</summary>
    private static async Task<JToken> FetchOrFail(VisehubApiClient client, string path, CancellationToken ct)
    {
        try
        {
            return await client.FetchAsync(path, ct: ct);
        }
        catch (VisehubEndpointUnavailableException e)
        {
            // The request path is prefixed to the message and the original exception is kept as
            // the inner exception.
            throw new VisehubScanException(path + ": " + e.Message, e);
        }
    }

    private async Task<VisehubApiClient> CreateClient(CancellationToken ct)
    {
        // The checks run in order: host, then API key, then site, then report client id. The first
        // one that fails throws, so only one problem is reported at a time.
        if (string.IsNullOrWhiteSpace(_connectionOptions.Host))
        {
            throw new VisehubScanException("Visehub DMW Host is required (e.g. https://dmw.example.visehub.io).");
        }
        if (string.IsNullOrWhiteSpace(_connectionOptions.ApiKey))
        {
            throw new VisehubScanException("Visehub DMW ApiKey is required.");
        }

        var site = _connectionOptions.EffectiveSite;
        if (site.Length == 0)
        {
            throw new VisehubScanException("Visehub DMW Site must be a site slug such as 'main'.");
        }

        // Validate the effective value up front so a bad configuration fails at connection time.
        _ = _connectionOptions.EffectiveReportClientId;

        var host = ConfiguredUrl.WithHttpsDefault(_connectionOptions.Host!);
        // The host check is awaited before any HttpClient is created, so a rejected host fails
        // before any request is sent.
        await SsrfGuard.ValidateAsync(host, ct);
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.Timeout = _connectionOptions.EffectiveTimeout;
        return new VisehubApiClient(
            httpClient, host, site, _connectionOptions.ApiKey.Trim(),
            _loggerFactory.CreateLogger<VisehubApiClient>())
        {
            UtcNow = UtcNowOverride ?? (() => DateTimeOffset.UtcNow)
        };
    }
}
