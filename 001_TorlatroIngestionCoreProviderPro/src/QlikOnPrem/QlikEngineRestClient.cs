using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Qlik on-prem Engine REST client. There are two route families. The first goes through
/// the proxy (<c>/api/v1/...</c>). It sends an X-Qlik-Xrfkey header and an xrfkey query
/// parameter that carry the same value. The second goes straight to the Engine
/// (<c>/v1/...</c>) and sends an X-Qlik-User header.
///
/// On a Windows-authenticated proxy connection the session rides the Windows credentials
/// and cookie. A fresh random 16-char hex xrfkey is made for each request. X-Qlik-User is
/// never sent on a proxy connection.
/// </summary>
public sealed class QlikEngineRestClient : IDisposable
{
    private readonly HttpClient _client;
    private readonly string _baseUrl;
    private readonly bool _throughProxy;
    private readonly string? _userHeader;
    private readonly string[] _metadataPaths;
    private readonly string[] _healthPaths;
    private string? _metadataPath;
    private string? _healthPath;

    public QlikEngineRestClient(QlikSenseOnPremConnectionOptions options)
        : this(options, CreateHandler(options))
    {
    }

    // Test seam: inject a stubbed handler; the pick/fall-back logic is unchanged.
    internal QlikEngineRestClient(QlikSenseOnPremConnectionOptions options, HttpMessageHandler handler)
    {
        var host = options.Host.TrimEnd('/');
        if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            host = host[8..];
        else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            host = host[7..];

        _baseUrl = $"https://{host}:{options.EnginePort}";
        // Windows auth selects the proxy route family; every other mode talks to the Engine
        // directly with an X-Qlik-User header.
        _throughProxy = options.IsWindowsAuth;
        _userHeader = _throughProxy
            ? null
            : $"UserDirectory={options.UserDirectory}; UserId={options.UserId}";
        // Order matters: routes are tried first to last and the first one not answering 404 wins,
        // so the direct Engine route is preferred on direct connections.
        _metadataPaths = _throughProxy ? ["/api/v1/apps/{0}/data/metadata"] : ["/v1/apps/{0}/data/metadata", "/api/v1/apps/{0}/data/metadata"];
        _healthPaths = _throughProxy ? ["/engine/healthcheck/"] : ["/healthcheck", "/engine/healthcheck/"];

        _client = new HttpClient(handler);
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _client.Timeout = ProviderHttpTimeouts.PerAttempt;
    }

    /// <summary>GET /apps/&lt;id&gt;/data/metadata. The route that does not answer 404 is remembered.</summary>
    internal async Task<QlikRestResponse> GetAppDataMetadata(string appId, CancellationToken ct)
    {
        var escaped = Uri.EscapeDataString(appId);
        // Once a route is remembered it is used on every later call, even if it starts answering
        // 404.
        if (_metadataPath is not null)
            return await GetAsync(string.Format(_metadataPath, escaped), ct);

        // The route lists are never empty, so the loop always assigns this; when every route
        // answers 404 the last 404 response is returned and nothing is remembered.
        var last = default(QlikRestResponse)!;
        foreach (var path in _metadataPaths)
        {
            last = await GetAsync(string.Format(path, escaped), ct);
            // Any non-404 status, including 401 or 500, counts as proof the route exists and pins
            // it.
            if (last.Status != HttpStatusCode.NotFound)
            {
                _metadataPath = path;
                return last;
            }
        }

        return last;
    }

    /// <summary>GET /healthcheck (through the proxy: /engine/healthcheck/). The route that does not answer 404 is remembered.</summary>
    internal async Task<QlikRestResponse> GetHealthcheck(CancellationToken ct)
    {
        // Same pick-once rule as the metadata route: the remembered route is never retried against
        // the others.
        if (_healthPath is not null)
            return await GetAsync(_healthPath, ct);

        var last = default(QlikRestResponse)!;
        foreach (var path in _healthPaths)
        {
            last = await GetAsync(path, ct);
            if (last.Status != HttpStatusCode.NotFound)
            {
                _healthPath = path;
                return last;
            }
        }

        return last;
    }

    /// <summary>
    /// A non-success status or an unparsable body gives an outcome without a body;
    /// transport failures propagate to the caller.
    /// </summary>
    private async Task<QlikRestResponse> GetAsync(string path, CancellationToken ct)
    {
        var url = _baseUrl + path;
        string? xrfkey = null;
        if (_throughProxy)
        {
            // A new key per request, always 16 uppercase hex chars; the query parameter and header
            // must carry the identical value.
            xrfkey = RandomNumberGenerator.GetHexString(16, lowercase: false);
            // Appends with & when the path already has a query string, so the xrfkey never breaks
            // an existing one.
            url += (path.Contains('?') ? "&" : "?") + "xrfkey=" + xrfkey;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (xrfkey is not null)
            request.Headers.Add("X-Qlik-Xrfkey", xrfkey);
        if (_userHeader is not null)
            request.Headers.Add("X-Qlik-User", _userHeader);

        // Transport errors, timeouts and cancellation throw out of here rather than becoming a
        // status outcome.
        using var response = await _client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            return new QlikRestResponse(response.StatusCode, Body: null);

        var text = await response.Content.ReadAsStringAsync(ct);
        try
        {
            // A blank success body yields a null Body instead of a parse error.
            return new QlikRestResponse(response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text));
        }
        catch (JsonReaderException)
        {
            // Success status but an unusable body.
            return new QlikRestResponse(response.StatusCode, Body: null);
        }
    }

    private static HttpMessageHandler CreateHandler(QlikSenseOnPremConnectionOptions options)
    {
        // Credentials and TLS settings are applied to the guarded handler itself, so they take
        // effect on the same handler that sends.
        var handler = SsrfGuardedHttpHandler.Guard(new SocketsHttpHandler());

        if (options.IsWindowsAuth)
        {
            handler.Credentials = CredentialCache.DefaultCredentials;
            handler.UseCookies = true;
            handler.CookieContainer = new CookieContainer();
        }
        else if (!string.IsNullOrEmpty(options.ClientCertificate))
        {
            // The collection may be null on a fresh handler and must exist before adding.
            handler.SslOptions.ClientCertificates ??= [];
            handler.SslOptions.ClientCertificates.Add(options.LoadClientCertificate());
        }

        var validation = options.CreateServerCertificateValidationCallback();
        // Without a callback the default platform certificate validation stays in force.
        if (validation is not null)
            handler.SslOptions.RemoteCertificateValidationCallback = validation;

        return handler;
    }

    public void Dispose() => _client.Dispose();
}
