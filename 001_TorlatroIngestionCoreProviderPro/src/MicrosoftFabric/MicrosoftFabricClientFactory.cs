using Azure.Core.Pipeline;
using Microsoft.PowerBI.Api;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Builds the Power BI client the extractors and the cloner share.
///
/// MaxRetries reaches the generated PowerBIClientOptions, which hands it to Azure.Core's retry
/// policy.
/// </summary>
public static class MicrosoftFabricClientFactory
{
    /// <summary>
    /// A null maxRetries keeps the SDK's retry count, and httpClient carries every call, so its
    /// handlers also apply here.
    /// </summary>
    public static PowerBIClient Create(Uri baseUri, string accessToken, HttpClient httpClient, int? maxRetries = null)
    {
        var options = new PowerBIClientOptions(PowerBIClientOptions.ServiceVersion.V2021_04_30_Preview)
        {
            Transport = new HttpClientTransport(httpClient),
        };

        // Only set when a value is supplied. Unset leaves the SDK default, and 0 turns retries off.
        if (maxRetries is { } retries)
        {
            options.Retry.MaxRetries = retries;
        }

        // The null tenant argument and the access token are passed straight to the generated
        // client.
        return new PowerBIClient(accessToken, baseUri, default(Guid?), options);
    }
}
