/*
 * Holds the settings for connecting to an SSAS Tabular source; only ClientSecret is marked
 * SensitiveInfo, and the client and tenant ids may be null.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;

using Torlatro.Ingestion.Core.Provider.Providers.Common;

public class SsasTabularConnectionOptions : ConnectionOptionsBase
{
    public string DataSource { get; init; }
    [SensitiveInfo]
    public string? ClientSecret { get; init; }
    public string? ClientId { get; init; }
    public string? TenantId { get; init; }
}
