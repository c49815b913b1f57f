/*
 * Holds the provider's options for which workspaces to read, which details to collect, file
 * filtering, per-item handling and retry wait time. Every property is init-only with a default,
 * and Default is one shared instance with all defaults.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;
using Torlatro.Ingestion.Shared.Serialization;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public class MicrosoftFabricSettings : ISetting<MicrosoftFabricSettings>
{
    /// <summary>
    /// Both workspace filter properties default to null; the attribute kinds differ, Lenient for
    /// this one and StrictRegex for the regular-expression one.
    /// </summary>
    [TenantPattern(TenantPatternKind.Lenient)]
    public string? WorkspaceFilterExpression { get; init; } = null;

    [TenantPattern(TenantPatternKind.StrictRegex)]
    public string? WorkspaceFilterRegularExpression { get; init; } = null;

    /// <summary>
    /// The list settings are read through SeparatedStringToArrayConverter and default to an empty
    /// collection, so code can enumerate them without a null check.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> IncludedWorkspaces { get; init; } = [];

    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ExcludedWorkspaces { get; init; } = [];

    public bool RemoveEmptyFields { get; init; } = true;
    public bool IgnoreExcludedFiles { get; init; } = false;
    public bool DataSetSchema { get; init; } = true;
    public bool DataSetExpressions { get; init; } = true;
    public bool DataSourceDetails { get; init; } = true;
    public bool GetArtifactUsers { get; init; } = true;
    public bool Lineage { get; init; } = true;
    public bool LoadDatasetRefreshSchedule { get; init; } = true;
    public bool UsePowerBiAnalyticServer { get; init; } = false;
    public bool ScanFilesFromLakehouse { get; init; } = true;
    /// <summary>
    /// RecursionLevel defaults to 5.
    /// </summary>
    public int RecursionLevel { get; init; } = 5;
    public string? WorkspaceTypes { get; init; }

    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ExcludedFileExtensions { get; init; } = [];

    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> WhitelistedFileSystems { get; init; } = [];

    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> OneLakeFileExtensions { get; init; } = [];

    public bool LogResponses { get; init; } = false;
    /// <summary>
    /// Unlike the list settings above, ItemsSettings has no default and stays null when the
    /// configuration leaves it out; each entry pairs a name with its own scan and definition flags.
    /// </summary>
    public List<ItemsSettings>? ItemsSettings { get; init; }

    public bool GetDefinitionForItems { get; init; } = true;

    public bool StopScanningDefinitionsWhenUnauthorized { get; init; } = false;

    /// <summary>
    /// The default of 20 equals MicrosoftFabricRetryPolicy.DefaultMaxWaitTime, and that policy cuts
    /// any larger seconds value it receives down to 20.
    /// </summary>
    public int MaxWaitTime { get; init; } = 20;

    public bool ConvertPayload { get; init; } = true;

    public bool DownloadTablesForLakehouses { get; init; } = true;

    /// <summary>
    /// Reads the lineage of the lakehouses, SQL endpoints and mirrored warehouses of each workspace
    /// after the scan.
    /// </summary>
    public bool UseLineAge { get; init; } = false;

    /// <summary>
    /// Built once from the property initializers; since all properties are init-only, this shared
    /// instance keeps those defaults.
    /// </summary>
    public static MicrosoftFabricSettings Default { get; } = new();
}
