/*
 * Builds the HttpClient for Entra requests from connection options. Without a proxy URL it uses
 * the lenient SSRF-guarded handler; otherwise it uses a SocketsHttpHandler routed through the
 * configured proxy, with the same per-attempt timeout.
 */
using System.Net;
using System.Net.Http;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;

public sealed class EntraHttpClientFactory : IEntraHttpClientFactory
{
    public HttpClient Create(MicrosoftEntraConnectionOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ProxyUrl))
        {
            var handler = Torlatro.Ingestion.Shared.Security.SsrfGuardedHttpHandler.CreateLenient();
            return new HttpClient(handler) { Timeout = Torlatro.Ingestion.Shared.ProviderHttpTimeouts.PerAttempt };
        }

        var webProxy = new WebProxy(options.ProxyUrl);
        if (!string.IsNullOrWhiteSpace(options.ProxyUserName))
        {
            // Credentials are attached only when a user name is given, and a null password becomes
            // an empty string.
            webProxy.Credentials = new NetworkCredential(options.ProxyUserName, options.ProxyPassword ?? string.Empty);
        }

        return new HttpClient(new SocketsHttpHandler
        {
            Proxy = webProxy,
            UseProxy = true
        })
        {
            Timeout = Torlatro.Ingestion.Shared.ProviderHttpTimeouts.PerAttempt
        };
    }
}
