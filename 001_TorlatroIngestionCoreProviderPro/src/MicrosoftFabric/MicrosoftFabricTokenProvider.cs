using Microsoft.Identity.Client;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Service-principal tokens for the Power BI, Fabric and storage scopes. One MSAL application,
/// built on first use, keeps each scope's token in its cache and asks for a new one only when the
/// cached one nears expiry.
/// </summary>
public sealed class MicrosoftFabricTokenProvider
{
    private readonly Lazy<IConfidentialClientApplication> _application;

    public MicrosoftFabricTokenProvider(string clientId, string clientSecret, string tenantId, string proxyHost, string proxyPort)
    {
        _application = new Lazy<IConfidentialClientApplication>(() =>
        {
            var builder = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + tenantId));

            // As in Power BI, the identity calls go through a proxy client of the provider's factory.
            builder = builder.WithHttpClientFactory(new PowerBi.AzureHttpClientWithProxyFactory(ClientFactory.GetClient(proxyHost, proxyPort)));

            return builder.Build();
        });
    }

    /// <summary>
    /// The provider's proxy client factory; set before the first token is asked for.
    /// </summary>
    public IProxyHttpClientFactory ClientFactory { get; set; } = null!;

    public async Task<string?> GetTokenAsync(string scope)
    {
        var result = await _application.Value.AcquireTokenForClient([scope]).ExecuteAsync();
        return result.AccessToken;
    }
}
