/*
 * Builds a PowerBIClient from an access token and base URI whose Azure pipeline sends requests
 * through the caller's HttpClient, so that client's proxy and handler settings apply.
 */
using Azure.Core;
using Azure.Core.Pipeline;
using Microsoft.PowerBI.Api;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi;

public static class PowerBiClientFactory
{
    public static PowerBIClient Create(Uri baseUri, string accessToken, System.Net.Http.HttpClient httpClient)
    {
        var options = new PowerBIClientOptions(PowerBIClientOptions.ServiceVersion.V20210101)
        {
            Transport = new HttpClientTransport(httpClient)
        };
        return new PowerBIClient(accessToken, baseUri, options: options);
    }
}
