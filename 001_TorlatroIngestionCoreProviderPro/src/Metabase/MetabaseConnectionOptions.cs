/*
 * Holds the host name, user name, password and API key used to connect to the server, with
 * password and key marked SensitiveInfo.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public class MetabaseConnectionOptions : ConnectionOptionsBase
{
    public string Hostname { get; init; }
    public string Username { get; init; }

    [SensitiveInfo]
    public string Password { get; init; }

    [SensitiveInfo]
    public string ApiKey { get; init; }
}
