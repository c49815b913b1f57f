using System;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IProxyHttpClientFactory
{
    HttpClient GetClient(
        string proxyHost,
        string proxyPort
    );

    HttpClient GetClient(
        string proxyProtocol, 
        string proxyHost, 
        string proxyPort, 
        bool? bypassOnLocal = false
    );

    HttpMessageHandler GetHandler(string proxyHost, string proxyPort);
}

public sealed class ProxyHttpClientFactory : IProxyHttpClientFactory
{
    /// <summary>
    /// Recycling pooled connections after five minutes lets long-lived shared handlers pick up DNS
    /// changes.
    /// </summary>
    private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Process-wide cache of SocketsHttpHandlers, one per distinct (proxyProtocol, proxyHost,
    /// proxyPort, bypassOnLocal, SendDefaultProxyCredentials), so clients for the same proxy
    /// configuration share one warm connection pool. Each GetClient() call still wraps its
    /// own LoggingRetryHttpHandler/HttpClient; only the inner handler is shared.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SocketsHttpHandler> Handlers = [];

    public static bool SendDefaultProxyCredentials { get; set; } = true;

    private readonly ILogger<LoggingRetryHttpHandler> _retryLogger;

    public ProxyHttpClientFactory(ILogger<LoggingRetryHttpHandler> retryLogger = null)
    {
        _retryLogger = retryLogger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<LoggingRetryHttpHandler>.Instance;
    }

    public HttpClient GetClient(string proxyHost, string proxyPort)
    {
        // No protocol is given, so the handler falls back to http for the proxy URI.
        return Get(null, proxyHost, proxyPort, false, _retryLogger);
    }

    public HttpClient GetClient(string proxyProtocol, string proxyHost, string proxyPort, bool? bypassOnLocal = default)
    {
        return Get(proxyProtocol, proxyHost, proxyPort, bypassOnLocal, _retryLogger);
    }

    public static HttpClient Get(string proxyHost, string proxyPort)
    {
        return Get(null, proxyHost, proxyPort, false, Microsoft.Extensions.Logging.Abstractions.NullLogger<LoggingRetryHttpHandler>.Instance);
    }

    public HttpMessageHandler GetHandler(string proxyHost, string proxyPort)
    {
        return GetHandler(null, proxyHost, proxyPort, false);
    }

    private static HttpClient Get(
        string proxyProtocol,
        string proxyHost,
        string proxyPort,
        bool? bypassOnLocal,
        ILogger<LoggingRetryHttpHandler> retryLogger)
    {
        // The client does not dispose its handler chain: the inner handler is
        // shared through the cache.
        var client = new HttpClient(new LoggingRetryHttpHandler(
            retryLogger,
            maxRetries: 3,
            delayFunc: null,
            responseSizeLimitBytes: 10L * 1024 * 1024,
            perAttemptTimeout: ProviderHttpTimeouts.PerAttempt)
        {
            InnerHandler = GetHandler(proxyProtocol, proxyHost, proxyPort, bypassOnLocal)
        }, disposeHandler: false)
        {
            Timeout = ProviderHttpTimeouts.Overall
        };

        return client;
    }

    private static SocketsHttpHandler GetHandler(
        string proxyProtocol,
        string proxyHost,
        string proxyPort,
        bool? bypassOnLocal = default)
    {
        var protocol = string.IsNullOrEmpty(proxyProtocol) ? Uri.UriSchemeHttp : proxyProtocol;
        // A null bypass flag counts as false.
        var bypass = bypassOnLocal.HasValue && bypassOnLocal.Value;

        // SendDefaultProxyCredentials is settable at runtime, so folding its current value into the
        // key keeps a cached handler from pinning a stale credential choice across a runtime change.
        var cacheKey = $"{protocol}|{proxyHost}|{proxyPort}|{bypass}|{SendDefaultProxyCredentials}";
        // Under contention CreateHandler may run more than once for one key, but only one result
        // is stored and returned.
        return Handlers.GetOrAdd(cacheKey, _ => CreateHandler(protocol, proxyHost, proxyPort, bypass));
    }

    private static SocketsHttpHandler CreateHandler(string protocol, string proxyHost, string proxyPort, bool bypass)
    {
        // A host without a port, or a port without a host, also gets a direct connection instead
        // of a proxy.
        if (string.IsNullOrEmpty(proxyHost) || string.IsNullOrEmpty(proxyPort))
        {
            // No proxy configured: a direct connection guarded against SSRF.
            var directHandler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = PooledConnectionLifetime,
                UseCookies = false
            };

            return SsrfGuardedHttpHandler.Guard(directHandler);
        }

        // A port that is not numeric makes the Uri constructor throw here when the handler is
        // first built.
        var webProxy = new WebProxy(new Uri($"{protocol}://{proxyHost}:{proxyPort}"), bypass)
        {
            UseDefaultCredentials = SendDefaultProxyCredentials
        };

        return new SocketsHttpHandler
        {
            Proxy = webProxy,
            UseProxy = true,
            PooledConnectionLifetime = PooledConnectionLifetime,
            // The handler is shared across clients for the same proxy config,
            // so cookies must not persist between unrelated requests.
            UseCookies = false
        };
    }
}
