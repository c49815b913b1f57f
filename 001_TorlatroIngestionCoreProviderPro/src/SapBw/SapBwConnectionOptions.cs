using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
/// Connection options for the SAP BW provider: fixture mode reads JSON fixtures,
/// rfc mode connects to an application server.
/// </summary>
public sealed class SapBwConnectionOptions : ConnectionOptionsBase {
    public string? FixturePath { get; init; }

    public string? Ashost { get; init; }

    public string? Client { get; init; }

    public string? User { get; init; }

    /// <summary>
    /// Marked SensitiveInfo so the password is treated as sensitive wherever that attribute is
    /// honoured.
    /// </summary>
    [SensitiveInfo]
    public string? Password { get; init; }

    public string? Saprouter { get; init; }

    public string? SncLib { get; init; }

    public string? SncPartnername { get; init; }

    /// <summary>
    /// Defaults to "fixture"; rfc mode requires Ashost, Client and credentials or SNC.
    /// </summary>
    public string Mode { get; init; } = "fixture";

    public string Sysnr { get; init; } = "00";

    public string Lang { get; init; } = "EN";
}
