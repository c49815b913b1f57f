using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Per-run, non-connection controls for <see cref="QlikProvider"/>.
/// </summary>
public sealed class QlikProviderSettings : ISetting<QlikProviderSettings>
{
    /// <summary>
    /// Shared instance with no app filter.
    /// </summary>
    public static QlikProviderSettings Default { get; } = new();

    /// <summary>App ids to ingest. Empty = all accessible apps. Providers that don't use this field just ignore it.</summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ApplicationIds { get; init; } = Array.Empty<string>();
}
