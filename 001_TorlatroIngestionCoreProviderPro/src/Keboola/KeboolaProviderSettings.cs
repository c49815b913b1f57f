/*
 * Settings for this provider: an optional regular expression for filtering projects, and a lineage
 * switch that is off by default.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;


using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Keboola;

public sealed class KeboolaProviderSettings : ISetting<KeboolaProviderSettings>
{
    public static KeboolaProviderSettings Default { get; } = new();

    [TenantPattern(TenantPatternKind.Regex)]
    public string? ProjectsFilterRegexp { get; init; }

    public bool IncludeLineage { get; init; } = false;
}
