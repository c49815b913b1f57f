using Microsoft.Identity.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Service-principal tokens for the Power BI, Fabric and storage scopes. One MSAL application,
/// built on first use, keeps each scope's token in its cache and asks for a new one only when the
/// cached one nears expiry.
/// </summary>
public sealed class MicrosoftFabricTokenProvider
{
    private readonly Lazy<IConfidentialClientApplication> _application;

    public MicrosoftFabricTokenProvider(string clientId, string clientSecret, string tenantId, HttpClient httpClient)
    {
        _application = new Lazy<IConfidentialClientApplication>(() =>
        {
            var builder = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + tenantId));

            // As in Power BI, the identity calls go through the provider's proxy client.
            builder = builder.WithHttpClientFactory(new PowerBi.AzureHttpClientWithProxyFactory(httpClient));

            return builder.Build();
        });
    }

    public async Task<string?> GetTokenAsync(string scope)
    {
        var result = await _application.Value.AcquireTokenForClient([scope]).ExecuteAsync();
        return result.AccessToken;
    }
}
