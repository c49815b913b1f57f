using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Clickhouse;

public class ClickhouseProviderConnectionOptions: ConnectionOptionsBase
{
    /// <summary>
    /// A scheme prefix here is removed and turned into the protocol when the connection string is
    /// built.
    /// </summary>
    public string? Host { get; set; }
    public string? Port { get; set; }

    public string? Username { get; set; }
    public string? Password { get; set; }
}
