/*
 * Holds the tenant, client ID and client secret for Microsoft Entra, plus optional proxy settings.
 * The HTTP client factory treats a blank ProxyUrl as no proxy and a blank ProxyUserName as no
 * proxy credentials.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;

public class MicrosoftEntraConnectionOptions : ConnectionOptionsBase
{
    public string TenantId { get; set; }
    
    public string ClientId { get; set; }

    [SensitiveInfo]
    public string ClientSecret { get; set; }
    
    public string ProxyUrl { get; set; }
    public string ProxyUserName { get; set; }
    /// <summary>
    /// Marked sensitive, like ClientSecret.
    /// </summary>
    [SensitiveInfo]
    public string ProxyPassword { get; set; }
}
