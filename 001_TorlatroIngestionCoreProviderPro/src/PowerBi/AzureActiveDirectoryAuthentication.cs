using Microsoft.Identity.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi;

public static class AzureActiveDirectoryAuthentication
{
    /// <summary>
    ///     Gets the access token for Power BI rest api using client secret
    /// </summary>
    //      * @param ClientId     ID of AAD Application
    //      * @param ClientSecret  App key/secret of AAD Application
    //      * @param TenantId      Tenant ID of AAD
    //      * @param Resource      Resource URI
    /// <returns>
    ///     Access token for the power bi resource
    /// </returns>
    public static async Task<string> GetServiceProviderMsalAccessToken(string clientId, string clientSecret, string tenantId, string resource,
        string? proxyHost = null, string? proxyPort = null, IMsalHttpClientFactory? httpClientFactory = null)
    {
        // Authority is the tenant-specific endpoint; the second argument to WithAuthority turns on
        // authority validation.
        var authority = "https://login.microsoftonline.com/" + tenantId;
        var appBuilder = ConfidentialClientApplicationBuilder.Create(clientId)
            .WithClientSecret(clientSecret)
            .WithAuthority(new Uri(authority), true);
        // A factory passed in wins over the proxy settings. With neither, the library's default
        // HTTP client is used.
        var factory = httpClientFactory ?? (string.IsNullOrEmpty(proxyHost)
            ? null
            : new AzureHttpClientWithProxyFactory(proxyHost, proxyPort));
        if (factory != null)
        {
            appBuilder = appBuilder.WithHttpClientFactory(factory);
        }

        var app = appBuilder.Build();

        var scope = new[] { resource + "/.default" };

        try
        {
            var response = await app.AcquireTokenForClient(scope).ExecuteAsync();
            // A null response yields an empty string, not an exception, so callers must check for
            // an empty token.
            return response?.AccessToken ?? string.Empty;
        }
        catch (MsalUiRequiredException ex)
        {
            throw new Exception("Error during acquiring AD token: " + ex.Message, ex);
        }
        catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
        {
            throw new Exception("Error during acquiring AD token: " + ex.Message, ex);
        }
    }
}
