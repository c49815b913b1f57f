namespace BelnoNex.Services;

using BelnoNex.Auth;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;
using System.Net.Http.Json;

/// <summary>
/// Mints the short-lived API access token that authenticates every call to the Ingestion API.
///
/// The token cannot be durably stored -- it must be re-derived from the Ingestion API Token on
/// demand -- so this is a JIT client: <see cref="EnsureAccessTokenAsync"/> mints a token when the
/// cached one is missing or about to expire, and otherwise returns the cached one.
/// </summary>
/// <remarks>
/// The expiry is not received with the token: it is derived from the token's <c>exp</c> claim,
/// see <see cref="Auth.JwtExpiry"/>.
/// </remarks>
public sealed class AccessTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// A cached token within 60 seconds of its expiry counts as unusable, so a call made just
    /// before expiry mints a new token rather than sending one that may lapse in flight.
    /// </summary>
    private static readonly TimeSpan RefreshWindow = TimeSpan.FromSeconds(60);

    private readonly ExternalLoadConfiguration _configuration;
    private readonly AccessTokenCache _cache;
    private readonly ITimeService _timeService;
    private readonly HttpClient _httpClient;

    public AccessTokenProvider(HttpClient httpClient, ExternalLoadConfiguration configuration, AccessTokenCache cache, ITimeService timeService)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _cache = cache;
        _timeService = timeService;
    }

    /// <inheritdoc/>
    public string GetAccessTokenAsync() => _cache.Current.Token;

    /// <inheritdoc/>
    /// <remarks>
    /// Mints a new token when the cached one is missing or within the refresh window of expiry;
    /// otherwise returns the cached one. This is the JIT logic: the token is short-lived and
    /// cannot be persisted, so it is refreshed on demand rather than once up front.
    /// </remarks>
    public async Task<string> EnsureAccessTokenAsync(CancellationToken ct = default)
    {
        // Now is read once, so the usability check and any mint that follows are judged against
        // the same instant.
        var now = _timeService.GetUtcNow();

        if (!_cache.Current.IsUsableAt(now, RefreshWindow))
        {
            await GetAccessToken(ct);
        }

        // The token is read back from the cache because the mint stores its result there and
        // returns nothing.
        return _cache.Current.Token;
    }

    /// <inheritdoc/>
    public async Task RefreshTokensAsync()
    {
        // Mints unconditionally, ignoring the refresh window, and cannot be cancelled.
        await GetAccessToken();
    }

    private async Task GetAccessToken(CancellationToken ct = default)
    {
        // ApiToken is null when IngestionCloud is not configured; the request is still sent, with
        // a null token in the body.
        using var response = await _httpClient.PostAsJsonAsync(
            "api/authentication/generate-access-token",
            new AuthRequest(_configuration.IngestionCloud?.ApiToken),
            ct);

        var result = await response.Content.ReadFromJsonAsync<AuthResult>(ct);

        // Only the body's Success flag decides. A null or undeserializable body throws, and so
        // does a 2xx response with Success false.
        if (result?.Success == true)
        {
            // Expiry is derived here rather than received: see JwtExpiry for why the server does
            // not send one, and why a stale or absent `exp` fails fast instead of silently.
            _cache.Current = new AccessTokenEntry(result.Token, JwtExpiry.ReadUtc(result.Token));
            return;
        }

        // ReasonPhrase is empty over HTTP/2, so prefer the server's own message and keep the
        // numeric status as a floor.
        throw new HttpRequestException(
            $"Access-token request failed ({(int)response.StatusCode}): {result?.Message ?? response.ReasonPhrase}");
    }

    /// <summary>The request body of <c>generate-access-token</c>: the configured Ingestion API Token.</summary>
    private sealed record AuthRequest(string? ApiToken);

    /// <summary>The response shape of <c>generate-access-token</c>.</summary>
    private sealed class AuthResult
    {
        /// <summary>
        /// The API access token. Its expiry is read out of its <c>exp</c> claim by
        /// <see cref="Auth.JwtExpiry"/> -- it is deliberately not a separate response property.
        /// </summary>
        public string? Token { get; init; }

        public bool Success { get; init; }

        public string? Message { get; init; }
    }
}
