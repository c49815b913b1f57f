/*
 * Holds the settings for reaching an Airflow instance: Password and ApiToken carry SensitiveInfo,
 * and TimeoutSec falls back to 60 when not given.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

public sealed class AirflowConnectionOptions : ConnectionOptionsBase
{
    public required string Hostname { get; init; }
    public required string Username { get; init; }

    [SensitiveInfo]
    public required string Password { get; init; }

    [SensitiveInfo]
    public string? ApiToken { get; init; }

    public int TimeoutSec { get; init; } = 60;
}
