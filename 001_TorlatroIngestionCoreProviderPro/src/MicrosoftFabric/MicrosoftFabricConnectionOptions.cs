/*
 * Extends the shared connection options with proxy settings, client credentials and user sign-in
 * fields, marking the secret and password with SensitiveInfo.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Connection options for Microsoft Fabric.
/// </summary>
public class MicrosoftFabricConnectionOptions : ConnectionOptionsBase
{
    public string ProxyHost { get; set; }

    public string ProxyPort { get; set; }

    public string ClientId { get; set; }

    [SensitiveInfo]
    public string ClientSecret { get; set; }

    public string TenantId { get; set; }

    /// <summary>
    /// User and Password start as empty strings rather than null, unlike the other string
    /// properties here.
    /// </summary>
    public string User { get; set; } = string.Empty;

    [SensitiveInfo]
    public string Password { get; set; } = string.Empty;
}
