using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;

public sealed class AzureDataFactoryConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// The ADF connection is set up through this class; these fields carry the values it is
    /// configured with.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>Workload-identity client id; null runs the MSI-or-Azure-CLI credential chain</summary>
    public string? ClientId { get; set; }

    /// <summary>Empty scans every subscription the credential reaches</summary>
    public string? SubscriptionId { get; set; }

    /// <summary>
    /// Marked so the secret is masked wherever the settings are shown.
    /// </summary>
    [SensitiveInfo]
    public string? ClientSecret { get; set; }

    public string? ProxyHost { get; set; }
    /// <summary>
    /// Kept as a string, like ClickHouse's Port, so nothing here parses or range-checks it.
    /// </summary>
    public string? ProxyPort { get; set; }

    /// <summary>Management plane scope; the public ADF control plane</summary>
    public static readonly string[] Scopes = ["https://management.azure.com/.default"];
}
