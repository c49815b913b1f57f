using System.Net;
using System.Net.Http.Headers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// Client for the SAP Business One DMW add-on API.
/// <para>TOKEN. <c>POST /cas/token</c> with form-encoded <c>grant_type=refresh_token</c>,
/// <c>refresh_token=<see cref="VisehubConnectionOptions.ApiKey"/></c>, <c>audience=dmw-core</c>. The
/// JSON response carries <c>access_token</c> and <c>expires_in</c> (seconds). The token is
/// re-exchanged at 60 s lead-time, on expiry, or - once - on an HTTP 401.</para>
/// </summary>
internal sealed class VisehubApiClient
{
    /// <summary>The token audience the DMW token endpoint requires.</summary>
    public const string TokenAudience = "dmw-core";
    /// <summary>Identifies this provider and its version on every request.</summary>
    public const string UserAgent = "torlatro-visehub-dmw-provider/1.0";
    /// <summary>
    /// Lead time before the recorded expiry at which a token counts as stale; with expires_in 300
    /// the token is renewed once 240 s have passed.
    /// </summary>
    public static readonly TimeSpan TokenSkew = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly ILogger _logger;

    /// <summary>UTC clock abstraction for the token; tests inject.</summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = static () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Null until the first exchange and after a 401, which forces the next EnsureTokenAsync to
    /// exchange.
    /// </summary>
    private string? _token;
    private DateTimeOffset _tokenExpiry;

    public VisehubApiClient(HttpClient http, string host, string site, string apiKey,
        ILogger logger)
    {
        _http = http;
        Host = host;
        Site = site;
        _apiKey = apiKey;
        _logger = logger;
    }

    /// <summary>The host, exactly as configured.</summary>
    public string Host { get; }
    /// <summary>The tenant site path segment.</summary>
    public string Site { get; }

    /// <summary>Token exchanges driven so far.</summary>
    public int TokenExchanges { get; private set; }
    /// <summary>401 re-exchanges taken.</summary>
    public int Retried401 { get; private set; }
    /// <summary>Authenticated GETs issued.</summary>
    public int Gets { get; private set; }

    /// <summary>
    /// Build an API URL: <c>&lt;host&gt;/&lt;site&gt;/api/&lt;path&gt;</c>.
    /// </summary>
    public string UrlFor(string path) => $"{Host}/{Site}/api/{path.TrimStart('/')}";

    /// <summary>
    /// Return a token with at least the 60 s lead-time left, exchanging when needed.
    /// </summary>
    public async Task<string> EnsureTokenAsync(CancellationToken ct)
    {
        // Exchanges when no token is held or the clock is past expiry minus 60 s; a token at
        // exactly that boundary is still reused.
        if (_token is null || UtcNow() > _tokenExpiry - TokenSkew)
        {
            await ExchangeAsync(ct);
        }
        // ExchangeAsync either sets _token to a non-empty string or throws, so the value here is
        // never null.
        return _token!;
    }

    private async Task ExchangeAsync(CancellationToken ct)
    {
        // Counted before sending, so failed exchanges are included in the total.
        TokenExchanges++;
        using var request = new HttpRequestMessage(HttpMethod.Post, Host + "/cas/token");
        request.Content = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("grant_type", "refresh_token"),
            new KeyValuePair<string, string>("refresh_token", _apiKey),
            new KeyValuePair<string, string>("audience", TokenAudience),
        ]);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd(UserAgent);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new VisehubScanException(
                "DMW token endpoint unreachable (" + Host + "/cas/token): " + ex.Message, ex);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // The body is read before the status check so error and error_description can go into
            // the token exception.
            var body = await response.Content.ReadAsStringAsync(ct);
            JObject? json = null;
            // A body that is not JSON leaves json null, so a non-200 reply still produces a token
            // exception with empty error fields.
            try { json = VisehubValues.Parse(body) as JObject; } catch (Exception) { /* unparseable body handled below */ }
            if (status != (int)HttpStatusCode.OK)
            {
                // Retry-After is passed along raw; only its first value is kept.
                response.Headers.TryGetValues("Retry-After", out var retryAfter);
                throw new VisehubTokenException(
                    status,
                    VisehubValues.Text(json?["error"]),
                    VisehubValues.Text(json?["error_description"]),
                    retryAfter?.FirstOrDefault());
            }
            var tokenNode = json?["access_token"];
            // Only a JSON string counts; a number or object under access_token is treated as
            // missing.
            var token = tokenNode?.Type == JTokenType.String ? tokenNode.Value<string>() : null;
            var expiresNode = json?["expires_in"];
            if (string.IsNullOrEmpty(token))
            {
                throw new VisehubTokenException(200, "no_access_token",
                    "token response carries no access_token", null);
            }
            // expires_in may be an integer or a fraction but must be positive; zero or negative
            // would make the token stale at once.
            if (expiresNode is not { Type: JTokenType.Integer or JTokenType.Float }
                || expiresNode.Value<double>() <= 0)
            {
                throw new VisehubTokenException(200, "no_expires_in",
                    "token response carries no usable expires_in", null);
            }
            _token = token;
            // Expiry is measured from when the reply is handled, not when the request was sent.
            _tokenExpiry = UtcNow() + TimeSpan.FromSeconds(expiresNode.Value<double>());
            _logger.LogInformation(
                "Visehub DMW: access token acquired (exchange #{Exchange}, expires_in {Ttl}s)",
                TokenExchanges, (int)expiresNode.Value<double>());
        }
    }

    /// <summary>
    /// One authenticated GET, checked against the scope first. Returns the raw status and body;
    /// the single 401 re-exchange is the only behaviour layered on.
    /// </summary>
    public async Task<(int Status, string Body)> GetRawAsync(string path, (string Key, long Value)? param,
        CancellationToken ct)
    {
        // The path and parameter are checked against the scope before any token exchange or
        // request is made.
        VisehubScope.Check(path, param);
        // Only one query parameter is supported; its value is written with invariant culture so no
        // locale-specific digits or separators appear.
        var url = UrlFor(path) + (param is { } p
            ? "?" + Uri.EscapeDataString(p.Key) + "=" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "");
        // At most two attempts: the second happens only after a 401 on the first.
        for (var attempt = 1; ; attempt++)
        {
            var token = await EnsureTokenAsync(ct);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.UserAgent.ParseAdd(UserAgent);
            Gets++;
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                throw new VisehubScanException(
                    VisehubScope.RequestId(path, param) + ": network error: " + ex.Message, ex);
            }
            using (response)
            {
                var status = (int)response.StatusCode;
                // The body is read even on a 401 so the response is fully consumed before it is
                // disposed.
                var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                // A 401 on the second attempt is returned to the caller like any other status, so
                // a bad key cannot loop.
                if (status == (int)HttpStatusCode.Unauthorized && attempt == 1)
                {
                    Retried401++;
                    _token = null; // force a fresh exchange
                    _logger.LogWarning(
                        "Visehub DMW: 401 on {Path}; re-exchanging the token and retrying once",
                        VisehubScope.RequestId(path, param));
                    continue;
                }
                // The body is always decoded as UTF-8, whatever charset the response declares.
                var body = System.Text.Encoding.UTF8.GetString(bytes);
                return (status, body);
            }
        }
    }

    /// <summary>
    /// Issue the GET and classify the outcome with <see cref="ParseBody"/>.
    /// </summary>
    public async Task<JToken?> FetchAsync(string path, (string Key, long Value)? param = null, CancellationToken ct = default)
    {
        var (status, body) = await GetRawAsync(path, param, ct);
        return ParseBody(VisehubScope.RequestId(path, param), status, body);
    }

    /// <summary>
    /// The HTTP-status/body classification that <see cref="FetchAsync"/> applies. A non-JSON body on
    /// HTTP 200 is scan-fatal (<see cref="VisehubScanException"/>); a non-200 status raises
    /// <see cref="VisehubEndpointUnavailableException"/>; a 200 empty body yields <c>null</c>.
    /// </summary>
    public static JToken? ParseBody(string requestId, int status, string body)
    {
        JToken? parsed = null;
        // A body of only whitespace counts as empty, so a 200 with such a body returns null
        // instead of failing.
        if (body.Trim(' ', '\t', '\n', '\r', '\v', '\f').Length > 0)
        {
            try { parsed = VisehubValues.Parse(body); }
            catch (Exception) when (status != (int)HttpStatusCode.OK) { /* unparseable error body handled below */ }
            catch (Exception) { throw new VisehubScanException(requestId + ": HTTP 200 but the body is not JSON"); }
        }

        // On 200 the parsed JSON, or null when the body was empty, is returned without further
        // checks.
        if (status == (int)HttpStatusCode.OK) return parsed;

        // A request that fails at API level: surface the application error, degrade the endpoint.
        var reason = "";
        if (parsed is JObject o)
        {
            // Non-empty fields are joined in the order code, message, error_message, error; a
            // reply of {"code":42,"message":"x"} gives "42 x".
            reason = string.Join(" ", new[] { "code", "message", "error_message", "error" }
                .Where(k => IsTruthy(o[k])).Select(k => VisehubValues.Str(o[k])));
        }
        // A 503 with no error detail gets a note that the database is down, so it is not taken for
        // an empty result.
        if (status == (int)HttpStatusCode.ServiceUnavailable && reason.Length == 0)
            reason = "DMW database unavailable (not 'no data'), try later";
        throw new VisehubEndpointUnavailableException($"HTTP {status} {reason}".Trim());
    }

    /// <summary>PHP-ish truthiness for the error probe.</summary>
    private static bool IsTruthy(JToken? t) => t is null ? false : t.Type switch
    {
        JTokenType.Null or JTokenType.Undefined => false,
        JTokenType.String => t.Value<string>() != "",
        JTokenType.Integer => t.Value<long>() != 0,
        JTokenType.Float => t.Value<double>() != 0,
        JTokenType.Boolean => t.Value<bool>(),
        JTokenType.Array => ((JArray)t).Count > 0,
        JTokenType.Object => ((JObject)t).Count > 0,
        _ => true
    };
}
