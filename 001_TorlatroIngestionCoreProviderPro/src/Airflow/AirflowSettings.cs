using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

public sealed class AirflowSettings : ISetting<AirflowSettings> {
    public static AirflowSettings Default { get; } = new();

    /// <summary>
    /// The attribute marks this value as a tenant-supplied regex pattern.
    /// </summary>
    [TenantPattern(TenantPatternKind.Regex)]
    public string? DagFilterRegexp { get; init; }

    public bool IncludeDatasets { get; init; } = true;

    /// <summary>
    /// Off by default, so task ordering alone does not produce lineage edges unless a tenant opts
    /// in.
    /// </summary>
    public bool IncludeTaskDependenciesAsLineage { get; init; } = false;

    /// <summary>Parse Python DAG source code via ANTLR4 to extract operator-level lineage.</summary>
    public bool ParseDagSources { get; init; } = true;

    /// <summary>Maximum size (KB) of a single DAG source file to parse.</summary>
    public int MaxSourceFileSizeKb { get; init; } = 512;

    /// <summary>
    /// Maximum source nesting depth per DAG.
    /// </summary>
    public int MaxSourceNestingDepth { get; init; } = DefaultMaxSourceNestingDepth;

    /// <summary>
    /// This default is used when a tenant does not set a depth. MaxSupportedSourceNestingDepth is
    /// the ceiling a configured value is meant to stay under.
    /// </summary>
    public const int DefaultMaxSourceNestingDepth = 100;

    public const int MaxSupportedSourceNestingDepth = 200;

    /// <summary>
    /// Per-tenant rules for custom operators. Empty = no custom-operator rules.
    /// </summary>
    public IReadOnlyList<CustomOperatorLineageRule> CustomOperatorRules { get; init; }
        = Array.Empty<CustomOperatorLineageRule>();
}

/// <summary>
/// Per-tenant rule for custom operators, defined in tenant config.
/// </summary>
public sealed class CustomOperatorLineageRule {
    /// <summary>
    /// Operator class name (Python identifier) to match.
    /// </summary>
    public required string ClassName { get; init; }

    /// <summary>
    /// Keyword-argument names on the matched operator that name inputs and outputs respectively.
    /// Both default to empty, which means no lineage from that side.
    /// </summary>
    public IReadOnlyList<string> InletKwargs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> OutletKwargs { get; init; } = Array.Empty<string>();
}
