/*
 * Posts JSON payloads to webhook endpoints with a bearer credential and classifies the replies.
 * Every public operation goes through SendWithRetryAsync, which resolves the credential first. A
 * token shaped like a JWT is sent directly. Anything else is treated as a refresh token and
 * exchanged at the endpoint host's /api/auth/refresh-token for a "jwt" cookie, which is cached in
 * the shared IMemoryCache for five minutes. A 401 on a refresh-token send evicts that cache entry,
 * fetches a new token and resends once. The probes map replies to ResultVm, Deliver maps them to
 * WebhookDeliveryOutcome, and SendContent throws on non-success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.ExternalClient;

public sealed class WebhookClient : IWebhookClient
{
    private const string CacheKeyPrefix = "webhook_access_token";
    private const string JwtCookieName = "jwt";
    private const string RefreshTokenCookieName = "refresh_token";
    /// <summary>
    /// Absolute lifetime applied in FetchAndCacheAccessTokenAsync, counted from the moment the
    /// token is cached.
    /// </summary>
    private static readonly TimeSpan TokenExpiration = TimeSpan.FromMinutes(5);

    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<WebhookClient> _logger;

    // Cap on how much of an error body is buffered while reading its error code; guards against a
    // misbehaving peer sending a huge body.
    private const int MaxErrorBodyBytes = 8 * 1024;

    public WebhookClient(
        HttpClient httpClient,
        IMemoryCache memoryCache,
        ILogger<WebhookClient> logger)
    {
        _httpClient = httpClient;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task SendContent<TValue>(TValue content, string webhookUrl, string bearerToken, CancellationToken ct = default)
    {
        // EnsureSuccessStatusCode throws HttpRequestException for any non-2xx reply. Token-fetch
        // failures from SendWithRetryAsync also propagate unchanged to the caller.
        using var response = await SendWithRetryAsync(content, webhookUrl, bearerToken, ct);
        response.EnsureSuccessStatusCode();
    }

    // Connection probe: posts an empty body and classifies the reply. Sent with probe intent, so the
    // pipeline's non-success log level is relaxed to Debug for it.
    public async Task<ResultVm> TryProbe(string webhookUrl, string bearerToken, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendWithRetryAsync(new { }, webhookUrl, bearerToken, ct, isProbe: true);
            if (response.IsSuccessStatusCode)
            {
                return ResultVm.Ok;
            }

            var statusCode = (int)response.StatusCode;
            // Only auth rejections, 5xx, 408 and 429 fail the probe. Any other non-success reply,
            // such as a 400 or 404 to the empty body, still counts as reachable and returns Ok.
            if (statusCode is 401 or 403
                || statusCode is >= 500 or 408 or 429)
            {
                // The reply body becomes the error message, with the reason phrase used when the
                // body is blank.
                var body = await response.Content.ReadAsStringAsync(ct);
                _logger.LogWarning(
                    "Webhook probe to {WebhookUrl} rejected with {StatusCode}: {Reason}",
                    LogSafeUri.Describe(webhookUrl), statusCode, response.ReasonPhrase);
                return new ResultVm(
                    statusCode,
                    string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body);
            }

            return ResultVm.Ok;
        }
        #pragma warning disable CA1031
        catch (Exception ex)
        #pragma warning restore
        {
            _logger.LogDebug(ex, "Webhook probe to {WebhookUrl} failed", LogSafeUri.Describe(webhookUrl));
            // Every exception, including cancellation and token-exchange failures, becomes a
            // ResultVm with status 400 and the exception message.
            return new ResultVm(400, ex.Message);
        }
    }

    // A connection probe that also reads the HTTP 'Date' response header as the server's clock reference.
    // 'Date' is nullable: a proxy may strip it.
    public async Task<ResultVm<DateTimeOffset?>> TryProbeWithClock(string webhookUrl, string bearerToken, CancellationToken ct = default)
    {
        try
        {
            // Unlike TryProbe, this call does not set probe intent, so the logging handler keeps
            // its default level for non-success replies.
            using var response = await SendWithRetryAsync(new { }, webhookUrl, bearerToken, ct);

            var serverDate = response.Headers.Date;

            if (response.IsSuccessStatusCode)
            {
                return new ResultVm<DateTimeOffset?>(serverDate);
            }

            var statusCode = (int)response.StatusCode;
            if (statusCode is 401 or 403
                || statusCode is >= 500 or 408 or 429)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // Even a failed probe carries the server date, so the caller can still read the
                // clock.
                return new ResultVm<DateTimeOffset?>(
                    statusCode,
                    string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body)
                {
                    Value = serverDate
                };
            }

            return new ResultVm<DateTimeOffset?>(serverDate);
        }
        #pragma warning disable CA1031
        catch (Exception ex)
        #pragma warning restore
        {
            _logger.LogDebug(ex, "Webhook probe to {WebhookUrl} failed", LogSafeUri.Describe(webhookUrl));
            return new ResultVm<DateTimeOffset?>(400, ex.Message);
        }
    }

    /// <summary>
    /// Returns true exactly when TryProbe returns Ok, which includes the unlisted non-success
    /// statuses.
    /// </summary>
    public async Task<bool> TryPing(string webhookUrl, string bearerToken, CancellationToken ct = default) =>
        (await TryProbe(webhookUrl, bearerToken, ct)).IsSuccess;

    // Single delivery attempt whose result is classified so the caller can decide whether to re-attempt.
    public async Task<WebhookDeliveryOutcome> Deliver<TValue>(TValue content, string webhookUrl, string bearerToken, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendWithRetryAsync(content, webhookUrl, bearerToken, ct);
            if (response.IsSuccessStatusCode)
            {
                return WebhookDeliveryOutcome.Success;
            }

            var statusCode = (int)response.StatusCode;
            var reason = response.ReasonPhrase;
            // The code is read before any status check because DATA_SOURCE_NOT_FOUND overrides the
            // status. A 404 or a 503 carrying that code is Permanent, not ServiceUnavailable or
            // Transient.
            var code = await ReadErrorCode(response, ct);

            // DATA_SOURCE_NOT_FOUND is business-final (out-of-date mapping, not downtime): permanent.
            if (code == "DATA_SOURCE_NOT_FOUND")
            {
                return WebhookDeliveryOutcome.Permanent(statusCode, reason, code);
            }
            // The order of checks matters. A 401 with no special code lands here and never reaches
            // the 404 or 5xx branches below.
            if (statusCode is 401 or 403)
            {
                return WebhookDeliveryOutcome.AuthRejection(statusCode, reason, code);
            }
            // Bare 404 = endpoint unmappable, distinct from resource-absence above.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return WebhookDeliveryOutcome.ServiceUnavailable(statusCode, reason, code);
            }
            // For example, a 502 becomes Transient, while a 400 or 409 falls through to Permanent.
            if (statusCode is >= 500 or 408 or 429)
            {
                return WebhookDeliveryOutcome.Transient(statusCode, reason, code);
            }
            return WebhookDeliveryOutcome.Permanent(statusCode, reason, code);
        }
        // Caller shutdown/cancellation must propagate unchanged — re-throw before the transport handlers.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An HttpClient timeout raises TaskCanceledException while ct is not cancelled, so the
            // filter skips it and the TaskCanceledException handler below takes it.
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Network-level (no response): host down / DNS / timeout — transient, re-attemptable.
            return WebhookDeliveryOutcome.Transient(null, ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            // Handler timeout (not caller cancellation) — transient.
            return WebhookDeliveryOutcome.Transient(null, ex.Message);
        }
        #pragma warning disable CA1031
        catch (Exception ex)
        #pragma warning restore
        {
            // This covers an InvalidOperationException for a missing jwt cookie and a
            // UriFormatException for a malformed URL. Both are reported as Permanent with status
            // 400.
            return WebhookDeliveryOutcome.Permanent(400, ex.Message);
        }
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync<TValue>(TValue content, string webhookUrl, string bearerToken, CancellationToken ct, bool isProbe = false)
    {
        // This step may already call the auth endpoint and throw before the webhook is contacted.
        var accessToken = await GetAccessTokenAsync(bearerToken, webhookUrl, ct);
        var request = CreateRequest(content, webhookUrl, accessToken, isProbe);
        // The caller owns the returned response and must dispose it. Each public method does so
        // with using.
        var response = await _httpClient.SendAsync(request, ct);

        // If 401 and we used a refresh token (not a JWT), refresh the access token and retry once.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || IsJwtToken(bearerToken))
        {
            return response;
        }

        // HttpClient refuses to send the same request message twice, so the first pair is disposed
        // and a fresh request is built for the retry.
        response.Dispose();
        request.Dispose();

        // Only one retry is made. A second 401 is returned to the caller as is.
        accessToken = await RefreshAccessTokenAsync(bearerToken, webhookUrl, ct);
        request = CreateRequest(content, webhookUrl, accessToken, isProbe);
        return await _httpClient.SendAsync(request, ct);
    }

    private static HttpRequestMessage CreateRequest<TValue>(
        TValue content,
        string webhookUrl,
        string accessToken,
        bool isProbe)
    {
        // The probe's anonymous new { } serializes to the body "{}".
        var request = new HttpRequestMessage(HttpMethod.Post, webhookUrl)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
            Content = JsonContent.Create(content)
        };

        // Probe-intent: the logging handler relaxes its non-success log level to Debug for it.
        if (isProbe)
        {
            request.Options.Set(
                LoggingRetryHttpHandler.NonSuccessLogLevelOption,
                LogLevel.Debug);
        }

        return request;
    }

    private async Task<string> GetAccessTokenAsync(string token, string webhookUrl, CancellationToken ct)
    {
        // JWTs are never cached or refreshed, which is also why SendWithRetryAsync skips the retry
        // for them.
        if (IsJwtToken(token))
        {
            return token;
        }

        // Check cache first.
        var cacheKey = GetCacheKey(webhookUrl, token);
        // A cached empty string counts as a miss and triggers a new fetch.
        if (_memoryCache.TryGetValue(cacheKey, out string? cachedToken) && !string.IsNullOrEmpty(cachedToken))
        {
            return cachedToken;
        }

        // Concurrent misses on the same key each fetch a token, and the last Set overwrites the
        // others.
        return await FetchAndCacheAccessTokenAsync(token, webhookUrl, cacheKey, ct);
    }

    private async Task<string> RefreshAccessTokenAsync(string token, string webhookUrl, CancellationToken ct)
    {
        var cacheKey = GetCacheKey(webhookUrl, token);
        // Evicting before the fetch means that if the fetch throws, the rejected token is not
        // served again from the cache.
        _memoryCache.Remove(cacheKey);

        return await FetchAndCacheAccessTokenAsync(token, webhookUrl, cacheKey, ct);
    }

    private async Task<string> FetchAndCacheAccessTokenAsync(string refreshToken, string webhookUrl, string cacheKey, CancellationToken ct)
    {
        // new Uri throws UriFormatException for a relative or malformed URL.
        var webhookUri = new Uri(webhookUrl);
        var serverBaseUrl = webhookUri.GetLeftPart(UriPartial.Authority);
        var refreshTokenUrl = $"{serverBaseUrl}/api/auth/refresh-token";
        _logger.LogDebug("Fetching access token from {AuthUrl}", LogSafeUri.Describe(refreshTokenUrl));

        using var request = new HttpRequestMessage(HttpMethod.Post, refreshTokenUrl);
        // The refresh token travels as a cookie, not as an Authorization header.
        request.Headers.Add("Cookie", $"{RefreshTokenCookieName}={refreshToken}");

        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = (int)response.StatusCode;
            _logger.LogWarning(
                "Failed to fetch access token from {AuthUrl}, status: {StatusCode}, reason: {Reason}",
                LogSafeUri.Describe(refreshTokenUrl),
                response.StatusCode,
                statusCode is 401 or 403 ? "token_rejected" : "auth_endpoint_unavailable");
            // Logs first, then throws HttpRequestException, so nothing is cached on failure.
            response.EnsureSuccessStatusCode();
        }

        var accessToken = ExtractJwtFromCookies(response);
        if (accessToken == null)
        {
            _logger.LogWarning(
                "Failed to extract JWT from cookies for {WebhookUrl}, reason: {Reason}",
                LogSafeUri.Describe(webhookUrl),
                "missing_jwt_cookie");
            throw new InvalidOperationException("Failed to get access token from refresh token response cookies");
        }

        // Cache the access token.
        _memoryCache.Set(cacheKey, accessToken, TokenExpiration);

        return accessToken;
    }

    private static string? ExtractJwtFromCookies(HttpResponseMessage response)
    {
        // Without any Set-Cookie header there is no token, and the caller throws
        // InvalidOperationException.
        if (!response.Headers.TryGetValues("Set-Cookie", out var setCookieHeaders))
        {
            return null;
        }

        foreach (var cookie in setCookieHeaders)
        {
            // "jwt=aaa.bbb.ccc; Path=/; HttpOnly" splits into three parts. Only the first part,
            // the name=value pair, is examined.
            var parts = cookie.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            // The split is limited to 2 so an '=' inside the value, such as Base64 padding, stays
            // in the token. The first cookie named exactly "jwt" (case-sensitive) wins.
            var nameValue = parts[0].Split('=', 2);
            if (nameValue.Length == 2 && nameValue[0] == JwtCookieName)
            {
                return nameValue[1];
            }
        }

        return null;
    }

    // Best-effort read of the server's error envelope ({"error":"<message>","code":"<CODE>"}) off a
    // non-success response. Anything missing, non-JSON, or unreadable yields null so classification
    // falls back to the HTTP status.
    private async Task<string?> ReadErrorCode(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Bound the read before parsing so a misbehaving upstream cannot exhaust memory, and treat an
            // unparseable body as "no code".
            var body = await ReadBoundedBody(response, ct);
            // A blank or empty body means no code, so the HTTP status alone decides.
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            // A body cut at the 8 KB cap usually becomes invalid JSON. JsonDocument.Parse then
            // throws, and the handler below turns that into null.
            using var doc = JsonDocument.Parse(body);
            // {"error":"x","code":"DATA_SOURCE_NOT_FOUND"} yields the code. {"code":42} or a
            // top-level array yields null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        #pragma warning disable CA1031
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded from this catch so cancellation reaches
            // Deliver's cancellation and timeout handlers.
            _logger.LogDebug(ex, "Webhook error body carried no readable code");
            return null;
        }
        #pragma warning restore CA1031
    }

    // Reads at most MaxErrorBodyBytes from the body.
    private static async Task<string?> ReadBoundedBody(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[MaxErrorBodyBytes];
        var read = 0;
        // ReadAsync may return fewer bytes than requested, so the loop keeps filling until the
        // buffer is full or the stream ends. Any bytes past 8192 are never read.
        while (read < buffer.Length)
        {
            var chunk = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (chunk == 0)
            {
                break;
            }

            read += chunk;
        }

        // A multi-byte UTF-8 character split at the cap decodes as a replacement character.
        return read == 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, read);
    }

    private static bool IsJwtToken(string token)
    {
        // The check is on shape only. "a.b.c" counts as a JWT, while "a..c" or a value without
        // exactly two dots takes the refresh-token route. The signature is not verified.
        var parts = token.Split('.');
        return parts.Length == 3 && parts.All(p => p.Length > 0);
    }

    private static string GetCacheKey(string url, string token)
    {
        // Hash the token so the plaintext bearer never lands in the cache key.
        var tokenHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..16];
        // The key joins the full URL with 16 hex characters (8 bytes) of the token's SHA-256. The
        // same refresh token therefore gets separate entries for different webhook URLs, even on
        // one host.
        return $"{CacheKeyPrefix}:{url}:{tokenHash}";
    }
}
