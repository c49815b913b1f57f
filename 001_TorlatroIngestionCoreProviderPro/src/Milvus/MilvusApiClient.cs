using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// Low-level Milvus REST API client: POST with JSON body and JSON response, bearer authentication, a capped retry around the
/// transport and a per-<c>path</c> call tally.
/// </summary>
internal sealed class MilvusApiClient
{
    /// <summary>Default retry count around the transport.</summary>
    public const int DefaultMaxRetries = 2;

    private readonly HttpClient _http;
    private readonly AuthenticationHeaderValue _auth;
    private readonly ILogger _logger;

    public MilvusApiClient(HttpClient http, string baseUrl, string bearerToken, ILogger logger)
    {
        _http = http;
        _logger = logger;
        BaseUrl = baseUrl.TrimEnd('/');
        // A null token means no Authorization header is sent; the same header value is reused on
        // every request and every retry.
        _auth = bearerToken == null ? null : new AuthenticationHeaderValue("Bearer", bearerToken);
    }

    /// <summary>The normalized base URL of the deployment.</summary>
    public string BaseUrl { get; }

    /// <summary>Called for a non-fatal event, such as a redirect seen on a POST; defaults to nowhere.</summary>
    public Action<string> Warn { get; init; } = _ => { };

    /// <summary>Capped retries around the transport, not the data.</summary>
    public int MaxRetries { get; init; } = DefaultMaxRetries;

    /// <summary>The sleep between retries, injectable so a test does not wait.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// <summary>The number of POSTs made per API path.</summary>
    public Dictionary<string, int> Calls { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// POSTs a string body and returns the parsed JSON response. A non-success HTTP status becomes a user-facing
    /// <see cref="MilvusApiException" />; connection errors become a <see cref="MilvusScanException" />.
    /// </summary>
    /// <remarks>
    /// Only the transport is retried: a transport error and a 429/502/503/504. The failures are mapped by hand so the message
    /// names the likely cause and never carries the token.
    /// </remarks>
    public async Task<object> PostAsync(string path, IReadOnlyDictionary<string, string> body, CancellationToken ct)
    {
        // Counted once per call, before the retry loop, so retries do not add to the tally.
        Calls[path] = Calls.TryGetValue(path, out var n) ? n + 1 : 1;
        // attempt runs from 0 to MaxRetries, so with the default of 2 one call makes at most three
        // sends.
        for (var attempt = 0;; attempt++)
        {
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            try
            {
                // Built fresh on each attempt because a request message cannot be sent twice; the
                // finally block disposes it.
                request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/v2/vectordb/{path}")
                {
                    Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body, BodyOptions),
                        System.Text.Encoding.UTF8,
                        "application/json")
                };
                if (_auth != null) request.Headers.Authorization = _auth;

                // ResponseHeadersRead returns once the headers arrive, so the body is read only
                // after the status checks pass.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // Retries only while attempts remain; on the last attempt a 429/502/503/504 falls
                // through to the error mapping below.
                if (attempt < MaxRetries && (int)response.StatusCode is 429 or 502 or 503 or 504)
                {
                    await Backoff(path, $"HTTP {(int)response.StatusCode}", attempt, ct);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    throw response.StatusCode is HttpStatusCode.NotFound
                        ? new MilvusEndpointMissingException(path)
                        : new MilvusApiException($"{path}: HTTP {(int)response.StatusCode} " +
                                                 $"{response.ReasonPhrase}{StatusHint((int)response.StatusCode)}",
                            (int)response.StatusCode);
                // A redirect the handler followed is worth a warning: the request went somewhere other than the configured url.
                if (response.RequestMessage?.RequestUri != null && !Uri.Equals(response.RequestMessage.RequestUri, request.RequestUri))
                    Warn($"Milvus: a POST to {path} was redirected to {RedirectTarget(request.RequestUri, response.RequestMessage.RequestUri)}; " +
                         "check the url and any proxy in front of the server.");
                var text = await response.Content.ReadAsStringAsync(ct);
                // Milvus wraps every answer as {"code": 0, "data": ...}; a non-zero code is a failure without an HTTP status.
                var reply = MilvusJson.Parse(text) as PyDict;
                if (reply?.Get("code") is long code && code != 0)
                    throw new MilvusApiException($"{path}: Milvus error {code}: {MilvusJson.PyStr(reply.Get("message"))}");
                return reply?.Get("data");
            }
            catch (Exception e) when (e is MilvusApiException or MilvusScanException or OperationCanceledException)
            {
                // Already-mapped failures and cancellation pass through unchanged, so the handler
                // below neither retries nor rewraps them.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is retried while attempts remain; the last one becomes a
                // MilvusScanException that names the base URL.
                if (attempt < MaxRetries)
                {
                    await Backoff(path, e.GetType().Name, attempt, ct);
                    continue;
                }

                throw new MilvusScanException(
                    $"Cannot reach Milvus at {BaseUrl}: {Describe(e)}{StatusHint(0)}{TlsHint(e)}");
            }
            finally
            {
                // Runs on continue as well, so the response of a retried status is released before
                // the next attempt.
                response?.Dispose();
                request?.Dispose();
            }
        }
    }

    /// <summary>Waits the exponential backoff and names the failure in the log.</summary>
    private async Task Backoff(string path, string what, int attempt, CancellationToken ct)
    {
        // 2s, 4s and 8s for attempts 0, 1 and 2.
        var wait = TimeSpan.FromSeconds(2 * Math.Pow(2, attempt));
        _logger.LogWarning("Milvus: POST {Path} -> {What}, retry {Attempt}/{Max} in {Wait:F0}s", path, what, attempt + 1, MaxRetries, wait.TotalSeconds);
        await Delay(wait, ct);
    }

    /// <summary>
    /// Only the scheme, host and port are reported, so no path or query of the redirect target
    /// reaches the warning. A relative Location is resolved against the request URI.
    /// </summary>
    internal static string RedirectTarget(Uri requestUri, Uri location)
    {
        if (location == null) return "(no Location header)";
        var target = location.IsAbsoluteUri ? location : requestUri == null ? null : new Uri(requestUri, location);
        return target != null ? $"{target.Scheme}://{target.Host}:{target.Port}" : "(a relative Location)";
    }

    private static string StatusHint(int status) => status switch
    {
        401 => " (authentication failed: check the username and password, or the API key)",
        403 => " (privilege denied: grant the scanning role the privileges listed under Minimum Required Permissions)",
        _ => ""
    };

    /// <summary>HttpClient's own message does not carry the socket error; the inner exception does, so it is appended when it adds something.</summary>
    private static string Describe(Exception e)
    {
        var inner = e.InnerException?.Message;
        return string.IsNullOrEmpty(inner) || e.Message.Contains(inner, StringComparison.Ordinal) ? e.Message : e.Message + " (" + inner + ")";
    }

    /// <summary>A failed TLS handshake usually means https:// against a plain HTTP port or a certificate from a private CA: name the likely cause.</summary>
    private static string TlsHint(Exception e) =>
        (e is HttpRequestException && e.InnerException is System.Security.Authentication.AuthenticationException) ||
        e.InnerException?.InnerException is System.Security.Authentication.AuthenticationException
            ? ". If the server does not use TLS, write the url with http://; with a private CA, set caCertificate."
            : "";

    private static readonly System.Text.Json.JsonSerializerOptions BodyOptions = new() { WriteIndented = false };
}
