using System.Net.Http.Headers;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Stamps a service-principal bearer token onto each request before it reaches the Fabric or
/// Power BI REST APIs.
/// </summary>
internal sealed class MicrosoftFabricAuthHandler(MicrosoftFabricTokenProvider tokenProvider, string scope, HttpMessageHandler innerHandler)
    : DelegatingHandler(innerHandler)
{
    /// <summary>
    /// A token is fetched for every request, including retries that pass back through this handler,
    /// so caching or refreshing is left to the token provider.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await tokenProvider.GetTokenAsync(scope);

        // This replaces any Authorization header the caller already set.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        return await base.SendAsync(request, cancellationToken);
    }
}
