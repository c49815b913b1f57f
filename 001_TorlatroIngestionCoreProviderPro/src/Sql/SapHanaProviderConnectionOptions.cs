/*
 * Turns the server, port and credentials into SAP HANA connection-string keys. A port is appended
 * to the host, so server h with port 30015 gives serverNode h:30015.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed class SapHanaProviderConnectionOptions : ConnectionOptionsBase
{
    public string Server { get; set; } = string.Empty;
    public string? Port { get; set; }
    public string? UserName { get; set; }
    [SensitiveInfo]
    public string? Password { get; set; }

    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        CaseInsensitiveDictionary properties = new();

        string? host = Server;
        var port = Port;

        if (!string.IsNullOrWhiteSpace(port))
            host += ":" + port;

        properties.AddNotNull("serverNode", host);
        properties.AddNotNull("UID", UserName);
        properties.AddNotNull("PWD", Password);

        return properties;
    }
}
