// Stand-in for Microsoft.PowerBI.Api: the Power BI REST client with the one call this product makes,
// sent through the Azure.Core pipeline built from the caller's options (transport and retries).
using Azure.Core;
using Azure.Core.Pipeline;

namespace Microsoft.PowerBI.Api;

public class PowerBIClient
{
    public PowerBIClient(string accessToken, Uri baseUri, Guid? tenantId = null, PowerBIClientOptions? options = null)
    {
        var pipeline = HttpPipelineBuilder.Build(options ?? new PowerBIClientOptions());
        Groups = new Groups(pipeline, baseUri, accessToken);
    }

    public Groups Groups { get; }
}

public class PowerBIClientOptions : ClientOptions
{
    public enum ServiceVersion
    {
        V20210101 = 1,
        V2021_04_30_Preview = 2,
    }

    // The one call made here has the same form in both service versions.
    public PowerBIClientOptions(ServiceVersion version = ServiceVersion.V2021_04_30_Preview)
    {
    }
}
