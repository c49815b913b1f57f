/*
 * Supplies MSAL with one HttpClient, built from a proxy host and port by the shared factory or
 * passed in ready-made, and returns that same instance on every call.
 */
using Microsoft.Identity.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi;

public sealed class AzureHttpClientWithProxyFactory : IMsalHttpClientFactory
{
    private readonly HttpClient _httpClient;

    public AzureHttpClientWithProxyFactory(string proxyHost, string proxyPort)
    {
        this._httpClient = Common.ProxyHttpClientFactory.Get(proxyHost, proxyPort);
    }

    public AzureHttpClientWithProxyFactory(HttpClient httpClient)
    {
        this._httpClient = httpClient;
    }

    public HttpClient GetHttpClient()
    {
        return this._httpClient;
    }
}
