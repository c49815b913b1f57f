using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared.Environment;
using Microsoft.Extensions.DependencyInjection;
using Torlatro.Ingestion.Core.Services.Configuration;

namespace Torlatro.Ingestion.Core.Migration;

/// <summary>
///     Thrown when the gateway cannot reach the target instance for a forwarded
///     request (network error after retries).
/// </summary>
public sealed class MigrationForwardingException : Exception
{
    public MigrationForwardingException(string message, Exception inner) : base(message, inner) {}
}

/// <summary>
///     `INSTANCE_MIGRATION` — outbound client that relays a bundle from source
///     to target. Pre-wired to the target from
///     <see cref="MigrationEnvConfiguration.TargetInstanceUrl"/>; the configured URL is
///     untrusted input, so every request is resolved relative to the configured
///     base and refused unless it stays within that base's scheme+authority.
/// </summary>
public sealed class MigrationForwardingClient : IMigrationForwardingClient
{
    /// <summary>
    /// Backoff delay is base × 2^(attempt−1); with the 2s base that is 2s then 4s before the second
    /// and third attempts.
    /// </summary>
    private static readonly TimeSpan DefaultBackoffBase = TimeSpan.FromSeconds(2);
    private const int IdempotentAttempts = 3;

    private readonly HttpClient                     _httpClient;
    private readonly IEnvConfigurationProvider      _configurationProvider;
    private readonly TimeSpan                       _backoffBase;

    public MigrationForwardingClient(HttpClient httpClient, IEnvConfigurationProvider configurationProvider)
        : this(httpClient, configurationProvider, DefaultBackoffBase) {}

    /// <summary>
    ///     Test seam: overrides the exponential-backoff base so retry tests run
    ///     quickly. Production always uses the 2s default.
    /// </summary>
    internal MigrationForwardingClient(HttpClient httpClient, IEnvConfigurationProvider configurationProvider, TimeSpan backoffBase)
    {
        _httpClient            = httpClient;
        _configurationProvider = configurationProvider;
        _backoffBase           = backoffBase;
    }

    /// <summary>
    /// A missing ForwardingEnabled setting counts as disabled.
    /// </summary>
    public bool IsEnabled       => Config.ForwardingEnabled ?? false;
    public bool HasUsableTarget => TargetBase != null;

    /// <summary>
    /// Configuration is read on every access, so a changed target or flag takes effect without
    /// recreating the client.
    /// </summary>
    private MigrationEnvConfiguration Config => _configurationProvider.Get<MigrationEnvConfiguration>();

    /// <summary>
    /// Null when the URL is missing, not absolute, or not http or https.
    /// </summary>
    private Uri TargetBase => MigrationTarget.TryResolve(Config.TargetInstanceUrl, out var uri) ? uri : null;

    /// <summary>
    ///     Builds the destination URI for a forwarded request and enforces the
    ///     pinned-destination rule: the result must keep the configured target's
    ///     scheme + authority, so a crafted bundle cannot redirect the gateway
    ///     to an attacker-controlled host.
    /// </summary>
    public Uri BuildTargetUri(string path, string query)
    {
        // Throws if the target is unusable, so a caller that checks HasUsableTarget first avoids
        // this path.
        var target = TargetBase ?? throw new InvalidOperationException("Migration forwarding target is not configured (di.config.migration.target_instance_url).");

        // Relative resolution: a path with a leading slash replaces the base's path, and an
        // absolute URL or a "//host" path replaces the host, which the check below rejects.
        var uri    = new Uri(target, path + query);

        // Host comparison ignores case, while the scheme comparison relies on Uri normalising
        // schemes to lower case.
        if (!uri.IsAbsoluteUri || uri.Scheme != target.Scheme || !string.Equals(uri.Authority, target.Authority, StringComparison.OrdinalIgnoreCase))
        {
            throw new MigrationForwardingException(
                $"Refusing to forward: '{path}' does not resolve within the configured target instance.",
                new UriFormatException(path));
        }

        return uri;
    }

    /// <summary>
    ///     Sends <paramref name="request"/> to the target, returning once the response headers
    ///     are read. Prefers HTTP/2, falling back to a lower version. Makes up to 3 attempts (exponential backoff
    ///     from the backoff base) on 5xx/408/429/connection-error for body-less (idempotent)
    ///     requests; requests with content get no retry — the content can't be replayed.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // Only GET, HEAD and OPTIONS without a body get 3 attempts; everything else is sent once,
        // because a consumed content stream cannot be resent.
        var attempts = IsIdempotent(request.Method) && request.Content == null ? IdempotentAttempts : 1;

        // Start requests at HTTP/2 with the policy RequestVersionOrLower so the request
        // goes out at HTTP/2 where the target supports it and falls back to HTTP/1.1 otherwise.
        request.Version       = HttpVersion.Version20;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

        // No loop condition: every path either returns, throws, or retries up to the attempts
        // limit.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // ResponseHeadersRead leaves the body streaming, so the caller owns the returned
                // response and must dispose it.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // On the last attempt a transient status such as 503 is returned to the caller
                // rather than thrown.
                if (attempt >= attempts || !IsTransient(response.StatusCode))
                {
                    return response;
                }

                // A transient response that will be retried is disposed here to release its
                // connection.
                response.Dispose();
            }
            catch (Exception e) when ((e is HttpRequestException || e is IOException) && attempt < attempts)
            {
                // Retry transient network errors; the final attempt falls through to
                // the catch below (when the filter fails, this handler is not entered).
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException)
            {
                // Only the path is logged; GetLeftPart drops the query string.
                throw new MigrationForwardingException($"Could not reach the migration target instance for {request.Method} {request.RequestUri?.GetLeftPart(UriPartial.Path)}.", e);
            }

            // Cancellation during the delay throws OperationCanceledException, which is not
            // wrapped.
            await Task.Delay(_backoffBase * Math.Pow(2, attempt - 1), ct);

            // HttpClient refuses to send the same HttpRequestMessage twice, so each retry needs a
            // fresh copy. Only retried requests are cloned, and they never carry content.
            request = Clone(request);
        }
    }

    private static bool IsIdempotent(HttpMethod method)
        => method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Options;

    private static bool IsTransient(HttpStatusCode status)
        => (int)status >= 500 || status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests;

    private static HttpRequestMessage Clone(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            // Preserve the HTTP/2 versioning across retry attempts.
            Version       = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var header in request.Headers)
        {
            // Headers are copied as-is without validation, so values accepted on the first attempt
            // carry over unchanged.
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }
}
