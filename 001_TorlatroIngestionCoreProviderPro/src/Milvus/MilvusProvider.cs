using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// The ingestion Provider for a Milvus vector database, over Milvus's REST/JSON API. It reads the
/// host's <see cref="MilvusConnectionOptions"/> and the per-job <see cref="MilvusSettings"/>.
/// </summary>
public sealed class MilvusProvider : IJsonLiteProvider
{
    public const string Key = "core_milvus";
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory;
    private readonly MilvusConnectionOptions _connectionOptions;
    private readonly MilvusSettings _settings;
    private readonly IIngestionLogger _ingestionLogger;

    public MilvusProvider(
        ILoggerFactory loggerFactory,
        MilvusConnectionOptions connectionOptions,
        MilvusSettings settings,
        IIngestionLogger? ingestionLogger = null,
        HttpMessageHandler? handlerOverride = null)
    {
        _loggerFactory = loggerFactory;
        HandlerOverride = handlerOverride;
        _connectionOptions = connectionOptions;
        _settings = settings;
        _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
    }

    public int BatchSize => 0;

    internal static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The Check Connection call: lists the databases and fails when a configured database is not
    /// visible to the identity.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        // Each call builds its own client after the URL passes the SSRF check, and the using
        // disposes it when the test returns.
        using var http = await CreateHttpClient(TestConnectionTimeout, ct);
        // No retries here, so a failing server fails the check at once instead of waiting out the
        // 20-second timeout several times.
        var client = CreateApiClient(http, 0);

        IReadOnlyList<object?> visible;
        try
        {
            visible = MilvusJson.Iterate(
                await client.PostAsync("databases/list", null, ct), "databases/list").ToList();
        }
        catch (MilvusEndpointMissingException ex)
        {
            // A missing list route is reported as a scan error that names the base URL and route,
            // keeping the original exception as inner.
            throw new MilvusScanException(MilvusProcessor.DatabasesRouteMissing(
                client.BaseUrl, "databases/list"), ex);
        }

        // A configured name the identity cannot see is reported.
        var missing = _settings.EffectiveDatabases.Where(d => !visible.Contains(d)).ToList();
        // Any database left unmatched fails the test; with no databases configured the list is
        // empty and the test passes once listing succeeds.
        if (missing.Count > 0)
            throw new MilvusScanException(
                $"Milvus answered, but the identity sees no database " +
                $"[{string.Join(", ", missing)}] " +
                $"(visible: [{string.Join(", ", visible.Select(MilvusJson.PyStr))}]). " +
                "Database names are case-sensitive.");
    }

    public async Task<IReadOnlyCollection<ValueTuple<string, string>>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        using var http = await CreateHttpClient(_connectionOptions.EffectiveTimeout, CancellationToken.None);
        // The warn callback captures this variable before it is assigned; it is only read when the
        // client warns, after the processor below exists.
        MilvusProcessor? processor = null;
        // Two retries for the sweep, unlike the connection test; warnings go to the processor
        // rather than the logger.
        var client = CreateApiClient(http, 2, m => processor!.Warn(m));

        processor = new MilvusProcessor(
            client,
            _connectionOptions.EffectiveUser,
            _settings.EffectiveDatabases,
            _settings.EffectiveSkipPartitionStats,
            outPath,
            _loggerFactory.CreateLogger<MilvusProcessor>(),
            _ingestionLogger);
        return await processor.Process(CancellationToken.None);
    }

    /// <summary>
    /// The SSRF-guarded handler; when CA certificates are configured, the server certificate is
    /// validated against them.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(X509Certificate2Collection? caCertificates)
    {
        // Cookies are off and pooled connections are renewed every five minutes, so a long sweep
        // picks up DNS changes.
        var handler = SsrfGuardedHttpHandler.Guard(new SocketsHttpHandler
        {
            // Never follow a redirect onto another host (SSRF).
            AllowAutoRedirect = false,
            PooledConnectionLifetime = PooledConnectionLifetime,
            UseCookies = false,
        });
        // With no CA certificates the platform's own validation alone decides.
        if (caCertificates is not null)
            handler.SslOptions.RemoteCertificateValidationCallback = CreateCaValidationCallback(caCertificates);
        return handler;
    }

    /// <summary>
    /// Trust the configured CA certificate without relaxing hostname checking.
    ///
    /// A certificate passing platform validation is accepted immediately. A name mismatch or a
    /// missing certificate is rejected; otherwise the presented certificate must build a chain
    /// against the configured CA collection. Revocation is not checked.
    /// </summary>
    internal static RemoteCertificateValidationCallback CreateCaValidationCallback(
        X509Certificate2Collection caCertificates) =>
        (_, serverCert, presentedChain, errors) =>
        {
            // A certificate the platform already trusts needs no custom chain.
            if (errors == SslPolicyErrors.None)
                return true;

            // Only chain errors may be overridden by the configured CA; a hostname mismatch or an
            // absent certificate is never accepted.
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 ||
                (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 ||
                serverCert is null)
            {
                return false;
            }

            using var chain = new X509Chain();
            // Custom root trust limits the anchors to the configured CA collection, not the system
            // store.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(caCertificates);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // Copy the presented intermediates so the chain can be built through them.
            if (presentedChain is not null)
            {
                foreach (var element in presentedChain.ChainElements)
                    chain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }

            // The callback may hand over a plain X509Certificate, which chain building cannot
            // take, so it is reloaded from its raw bytes.
            var leaf = serverCert as X509Certificate2
                ?? X509CertificateLoader.LoadCertificate(serverCert.GetRawCertData());

            return chain.Build(leaf);
        };

    private MilvusApiClient CreateApiClient(
        HttpClient http,
        int maxRetries,
        Action<string>? warn = null) =>
        new(
            http,
            _connectionOptions.EffectiveUrl,
            _connectionOptions.EffectiveBearerToken,
            _loggerFactory.CreateLogger<MilvusApiClient>())
        {
            MaxRetries = maxRetries,
            Delay = DelayOverride ?? Task.Delay,
            Warn = warn ?? (m => _loggerFactory.CreateLogger<MilvusApiClient>()
                .LogWarning("Milvus: {Message}", m)),
        };

    /// <summary>
    /// One HTTP client per run, created after the SSRF check of the configured URL.
    /// </summary>
    private async Task<HttpClient> CreateHttpClient(TimeSpan timeout, CancellationToken ct)
    {
        await SsrfGuard.ValidateAsync(_connectionOptions.EffectiveUrl, ct);
        // A test handler is not disposed with the client, so it can serve several calls.
        var http = HandlerOverride is not null
            ? new HttpClient(HandlerOverride, disposeHandler: false)
            : new HttpClient(CreateHandler(_connectionOptions.LoadCaCertificates()));
        // HttpClient.Timeout covers each whole request, including reading the body.
        http.Timeout = timeout;
        return http;
    }

    /// <summary>The API client's wait between attempts, seamed for tests.</summary>
    internal Func<TimeSpan, CancellationToken, Task>? DelayOverride { get; init; }

    /// <summary>Replaces the HTTP handler, for tests: a handler registered in the services is taken.</summary>
    internal HttpMessageHandler? HandlerOverride { get; init; }
}
