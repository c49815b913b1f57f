using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Typed connection options for <see cref="QlikProvider"/>.
/// </summary>
/// <remarks>
/// The base type only carries the cross-cutting flags; provider-specific
/// fields ride alongside.
/// </remarks>
public sealed class QlikConnectionOptions : ConnectionOptionsBase
{
    /// <summary>The QDL host URL.</summary>
    public string? Host { get; init; }

    /// <summary>QDL personal access token.</summary>
    [SensitiveInfo]
    public string? Token { get; init; }

    /// <summary>Explicit proxy host.</summary>
    public string? ProxyHost { get; init; }
    /// <summary>Explicit proxy port. Paired with <see cref="ProxyHost"/>.</summary>
    public string? ProxyPort { get; init; }
}
