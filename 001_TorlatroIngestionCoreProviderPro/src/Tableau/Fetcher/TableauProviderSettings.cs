/*
 * TableauProviderSettings holds provider options: whether images are downloaded, and project
 * patterns to ignore, with an empty default.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class TableauProviderSettings : ISetting<TableauProviderSettings>
{
    public bool DownloadImages { get; init; }

    /// <summary>
    /// The setting is read from a separated string and split into an array; the attributes mark the
    /// entries as wildcard patterns. It defaults to empty, not null.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    [TenantPattern(TenantPatternKind.Wildcard)]
    public IReadOnlyCollection<string> IgnoredProjects { get; init; } = Array.Empty<string>();

    public static TableauProviderSettings Default { get; } = new();
}
