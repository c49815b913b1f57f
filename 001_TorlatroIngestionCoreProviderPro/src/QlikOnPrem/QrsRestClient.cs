/*
 * Calls Qlik Repository Service GET endpoints over HTTPS and returns the parsed JSON. The
 * constructor turns the host into a base address ending in the QRS port and "/qrs". It then sets
 * up the handler with either Windows default credentials, or an X-Qlik-User header plus an
 * optional client certificate, along with an optional server-certificate check. Every request goes
 * through GetAsync, which adds a new xrfkey, throws on a non-success status and parses the body.
 * Dispose releases the shared HttpClient.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>REST API client for Qlik Sense QRS (Qlik Repository Service).</summary>
public sealed class QrsRestClient : IDisposable
{
    private readonly ILogger _logger;
    private readonly HttpClient _client;
    private readonly string _baseUrl;
    private readonly string _userHeader;

    public QrsRestClient(ILoggerFactory loggerFactory, QlikSenseOnPremConnectionOptions options)
    {
        _logger = loggerFactory.CreateLogger<QrsRestClient>();

        // The trailing slash is removed so that ":port/qrs" can be appended directly to the host.
        var host = options.Host.TrimEnd('/');

        // Reject HTTP up front: the connection uses a client certificate for
        // mutual TLS, so http:// can never work.
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "HTTP is not supported for QRS connections — client certificates require HTTPS. " +
                "Remove the scheme from Host or use https://.");
        }

        _baseUrl = host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? $"{host}:{options.QrsPort}/qrs"
            : $"https://{host}:{options.QrsPort}/qrs";

        var handler = SsrfGuardedHttpHandler.Guard(new SocketsHttpHandler(), resolve: null);

        if (options.IsWindowsAuth)
        {
            handler.Credentials = System.Net.CredentialCache.DefaultCredentials;
            // An empty header tells GetAsync to leave out X-Qlik-User, so identity comes only from
            // the Windows credentials.
            _userHeader = string.Empty;
        }
        else
        {
            // For example, directory "DIR" and user "u" produce "UserDirectory=DIR; UserId=u".
            _userHeader = $"UserDirectory={options.UserDirectory}; UserId={options.UserId}";
            if (!string.IsNullOrEmpty(options.ClientCertificate))
            {
                // The collection is created only if the handler has none, and the certificate is
                // added to it.
                handler.SslOptions.ClientCertificates ??= new X509CertificateCollection();
                handler.SslOptions.ClientCertificates.Add(options.LoadClientCertificate());
            }
        }

        // When this is null, no callback is set and the handler's default server-certificate
        // validation applies.
        var certValidator = options.CreateServerCertificateValidationCallback();
        if (certValidator != null)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = certValidator;
        }

        _client = new HttpClient(handler);
        _client.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        _client.Timeout = ProviderHttpTimeouts.PerAttempt;
    }

    // Test seam: the requests go to the given handler; the address and headers are built as above.
    internal QrsRestClient(ILoggerFactory loggerFactory, QlikSenseOnPremConnectionOptions options, HttpMessageHandler handler)
        : this(loggerFactory, options)
    {
        // The primary constructor has already built _baseUrl and _userHeader, so only the client
        // is replaced. ProviderHttpTimeouts.PerAttempt is not applied to the new client, so it
        // keeps HttpClient's default timeout.
        _client.Dispose();
        _client = new HttpClient(handler);
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Produces 16 random hex characters per request.
    /// </summary>
    private static string GenerateXrfKey() => RandomNumberGenerator.GetHexString(16);

    private async Task<JToken> GetAsync(string endpoint, CancellationToken ct = default)
    {
        var xrfKey = GenerateXrfKey();
        // "about" becomes "about?xrfkey=…", while an endpoint that already has a query, such as
        // "app/object/full?filter=…", gets "&xrfkey=…". The same key also goes into the
        // X-Qlik-Xrfkey header.
        var separator = endpoint.Contains('?') ? "&" : "?";
        var url = $"{_baseUrl}/{endpoint}{separator}xrfkey={xrfKey}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Qlik-Xrfkey", xrfKey);
        if (!string.IsNullOrEmpty(_userHeader))
        {
            request.Headers.Add("X-Qlik-User", _userHeader);
        }

        _logger.LogDebug("QRS GET: {Url}", LogSafeUri.Describe(url));

        using var response = await _client.SendAsync(request, ct);
        // The body is read before the status is checked, but the exception only carries the status
        // code, not the body.
        var content = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"QRS API error {response.StatusCode}", null, response.StatusCode);
        }

        // A body that is not valid JSON makes Parse throw.
        return JToken.Parse(content);
    }

    public async Task TestConnection(CancellationToken ct = default)
    {
        var about = await GetAsync("about", ct);
        // If buildVersion is missing, "unknown" is logged instead.
        _logger.LogInformation("Connected to Qlik Sense {Version}", about["buildVersion"]?.ToString() ?? "unknown");
    }

    public async Task<JArray> GetStreams(CancellationToken ct = default)
    {
        // The direct cast throws if the response is not a JSON array; only GetAppObjects falls
        // back to an empty array.
        return (JArray)await GetAsync("stream/full", ct);
    }

    public async Task<JArray> GetApps(CancellationToken ct = default)
    {
        return (JArray)await GetAsync("app/full", ct);
    }

    public async Task<JArray> GetDataConnections(CancellationToken ct = default)
    {
        return (JArray)await GetAsync("dataconnection/full", ct);
    }

    public async Task<JArray> GetAppObjects(string appId, CancellationToken ct = default)
    {
        // The objects of one app, filtered on app.id.
        var filter = Uri.EscapeDataString($"app.id eq {appId}");
        // The filter "app.id eq abc" is escaped to "app.id%20eq%20abc". A non-array response
        // yields an empty array here instead of an exception.
        return (await GetAsync($"app/object/full?filter={filter}", ct) as JArray)
            ?? [];
    }

    public void Dispose()
    {
        // This releases the HttpClient created in the constructor, together with the handler that
        // carries the certificates and credentials.
        _client.Dispose();
    }
}
