/*
 * Gets an app-only access token from Azure AD through MSAL's confidential client, and can send
 * MSAL's HTTP traffic through a proxy. The token method builds a client for the tenant authority
 * and picks an HTTP client factory: a factory passed in by the caller comes first, then a proxy
 * factory when a proxy host is given, else MSAL's default. It then asks for the resource's
 * .default scope. The proxy factory hands MSAL the one HttpClient it got from
 * ProxyHttpClientFactory when it was built.
 */
using System.Net.Http;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public static class AzureActiveDirectoryAuthentication
{
    /// <summary>
    /// Acquires a service-principal token for the given resource (client-credentials flow).
    /// </summary>
    public static async Task<string> GetServiceProviderMsalAccessToken(
        string clientId,
        string clientSecret,
        string tenantId,
        string resource,
        string? proxyHost = null,
        string? proxyPort = null,
        IMsalHttpClientFactory? httpClientFactory = null)
    {
        // The tenant id becomes the last path segment of the authority, so tenant abc gives the
        // authority root followed by abc.
        var authority = "https://login.microsoftonline.com/" + tenantId;

        var builder = ConfidentialClientApplicationBuilder
            .Create(clientId)
            .WithClientSecret(clientSecret)
            .WithAuthority(new Uri(authority));

        // A factory passed in wins even when proxy settings are also passed. With no factory, a
        // null or empty proxyHost leaves MSAL on its default HTTP handling.
        var factory = httpClientFactory
                      ?? (string.IsNullOrEmpty(proxyHost) ? null : new AzureHttpClientWithProxyFactory(proxyHost, proxyPort));

        if (factory != null)
        {
            builder = builder.WithHttpClientFactory(factory);
        }

        var app = builder.Build();

        // Client-credentials requests use the resource's static .default scope, so resource R
        // becomes the single scope R/.default.
        string[] scopes = { resource + "/.default" };

        try
        {
            var result = await app.AcquireTokenForClient(scopes).ExecuteAsync();
            // A null result or a null token gives an empty string, not null.
            return result?.AccessToken ?? string.Empty;
        }
        catch (MsalUiRequiredException ex)
        {
            // Only these two MSAL failures are wrapped, with the original kept as the inner
            // exception; other exceptions propagate unchanged.
            throw new Exception("Error during acquiring AD token: " + ex.Message, ex);
        }
        catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
        {
            // The filter limits this catch to service errors whose message contains that AADSTS
            // code; other service errors pass through.
            throw new Exception("Error during acquiring AD token: " + ex.Message, ex);
        }
    }
}

public sealed class AzureHttpClientWithProxyFactory : IMsalHttpClientFactory
{
    /// <summary>
    /// The client is created once per factory and returned for every MSAL request.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>Uses the proxy <see cref="HttpClient"/> from <see cref="ProxyHttpClientFactory"/>.</summary>
    public AzureHttpClientWithProxyFactory(string proxyHost, string? proxyPort)
    {
        _httpClient = ProxyHttpClientFactory.Get(proxyHost, proxyPort);
    }

    public HttpClient GetHttpClient() => _httpClient;
}
