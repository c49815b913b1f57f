using System.Net.Http;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

/// <summary>
/// Walks Soda Cloud's public REST API as a JSON-lite provider: testing the
/// connection, fetching the checks and the monitored datasets to OUT files and
/// handing them to the OUT-file translator.
/// </summary>
/// <remarks>
/// <para>
/// Persistent provider (<see cref="IJsonLiteProvider"/>) - its generated OUT files are
/// written to the working folder so the translator can read them. It is remote-only and
/// its slowest step runs in <see cref="FetchDataFromApis"/>, not in the connection test.</para>
/// <para>
/// <see cref="BatchSize"/> is 0: all the work runs as one unit.</para>
/// </remarks>
public sealed class SodaProvider(
    ILoggerFactory loggerFactory,
    IHttpClientFactory httpClientFactory,
    SodaConnectionOptions connectionOptions,
    SodaSettings settings,
    IIngestionLogger? ingestionLogger = null) : IJsonLiteProvider
{
    /// <summary>Provider key, "core_soda".</summary>
    public const string Key = "core_soda";

    /// <summary>Provider version.</summary>
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly SodaConnectionOptions _connectionOptions = connectionOptions;
    private readonly SodaSettings _settings = settings;
    private readonly IIngestionLogger _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();

    /// <summary>
    /// 0 = run as one unit.
    /// </summary>
    public int BatchSize => 0;

    /// <summary>
    /// Awaitable seam that replaces the client's delay; null in production (real delay).
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? DelayOverride { get; init; }

    /// <summary>
    /// Seam that pins the limit-pacing safety factor; null in production, which uses 1.1.
    /// </summary>
    internal double? PaceFactorOverride { get; init; }

    /// <summary>
    /// Validates the base URL and authenticates against the test-login endpoint.
    /// A 401/403 is re-reported with the base URL and the key/region hint.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        // The URL check and the credential checks run before any request, so a missing key fails
        // here without a network call.
        var client = await CreateClient(ct);

        try
        {
            // The login result is not read; success is simply the absence of an exception.
            await client.GetAsync("/api/v1/test-login", null, ct);
        }
        catch (SodaHttpException ex) when (ex.Status == 401 || ex.Status == 403)
        {
            // Only 401 and 403 are rewrapped; other failures, timeouts and cancellation reach the
            // caller unchanged.
            throw new SodaScanException(
                $"Soda Cloud rejected the API key (HTTP {ex.Status}) at {client.BaseUrl}. Check the key id and secret, " +
                "and that the region or base URL matches the organisation.", ex);
        }
    }

    /// <summary>
    /// Fetches the checks and the dataset inventory into OUT files in
    /// <paramref name="workingFolder"/>.
    /// </summary>
    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        // No token is passed here, so the fetch and its pacing delays cannot be cancelled from
        // this method.
        var client = await CreateClient(CancellationToken.None);
        var processor = new SodaProcessor(client, _connectionOptions, _settings, outPath,
            _loggerFactory.CreateLogger<SodaProcessor>(), _ingestionLogger);

        return await processor.Process(CancellationToken.None);
    }

    private async Task<SodaApiClient> CreateClient(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_connectionOptions.ApiKeyId))
        {
            throw new SodaScanException("Soda apiKeyId is required.", null);
        }

        if (string.IsNullOrWhiteSpace(_connectionOptions.ApiKeySecret))
        {
            throw new SodaScanException("Soda apiKeySecret is required.", null);
        }

        // The effective URL is validated before any HttpClient exists, so a rejected address never
        // receives the key.
        var baseUrl = _connectionOptions.EffectiveBaseUrl;

        await SsrfGuard.ValidateAsync(baseUrl, ct);

        var http = _httpClientFactory.CreateClient();
        // Applied to each new client, so every request, including retries, is bounded by the
        // configured timeout.
        http.Timeout = _connectionOptions.EffectiveTimeout;

        // Only the key id is trimmed; the secret is passed exactly as configured.
        return new SodaApiClient(http, baseUrl, _connectionOptions.ApiKeyId.Trim(), _connectionOptions.ApiKeySecret,
            _loggerFactory.CreateLogger<SodaApiClient>())
        {
            Delay = DelayOverride ?? Task.Delay,
            PaceFactor = PaceFactorOverride ?? 1.1
        };
    }
}
