/*
 * Configures what Metabase ingestion keeps and emits. The Only… flags choose verified-only
 * filtering, and the JsonIgnore properties combine them so they are computed rather than
 * serialized.
 */
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public class MetabaseSettings
{
    /// <summary>
    /// Every property is init-only or computed, so this shared instance cannot change after it is
    /// built.
    /// </summary>
    public static readonly MetabaseSettings Default = new();

    [TenantPattern(TenantPatternKind.OwnershipFilter)]
    public string? CollectionsFilterRegexp { get; init; }

    public bool OnlyVerifiedCards { get; init; } = false;

    public bool OnlyVerifiedQuestions { get; init; } = false;

    public bool OnlyVerifiedModels { get; init; } = false;

    public bool OnlyVerifiedMetrics { get; init; } = false;

    public bool OnlyVerifiedDashboards { get; init; } = false;

    /// <summary>
    /// OnlyVerifiedCards switches on the question, model and metric filters together but leaves
    /// dashboards alone. OnlyVerifiedDashboards controls dashboards on its own.
    /// </summary>
    [JsonIgnore]
    public bool FilterVerifiedQuestions => OnlyVerifiedQuestions || OnlyVerifiedCards;

    [JsonIgnore]
    public bool FilterVerifiedModels => OnlyVerifiedModels || OnlyVerifiedCards;

    [JsonIgnore]
    public bool FilterVerifiedMetrics => OnlyVerifiedMetrics || OnlyVerifiedCards;

    /// <summary>
    /// True when any of the three card filters or the dashboard filter is on.
    /// </summary>
    [JsonIgnore]
    public bool AnyVerifiedFilterEnabled => FilterVerifiedQuestions || FilterVerifiedModels || FilterVerifiedMetrics || OnlyVerifiedDashboards;

    public bool VerifiedDashboardImpliesItsCards { get; init; } = true;

    public bool EmitDashboardCardLineage { get; init; } = true;

    public bool IgnorePersonalCollections { get; init; } = false;

    public bool IgnoreEmptyPersonalCollections { get; init; } = true;

    public bool IgnoreArchivedObjects { get; init; } = false;

    /// <summary>
    /// When true, compiles SQL from MBQL queries where Metabase didn't expose native SQL.
    /// </summary>
    public bool CompileMbqlToSql { get; init; } = true;

    public bool EmitCardColumns { get; init; } = true;

    public bool EmitDerivedColumnLineage { get; init; } = true;

    public bool EmitCardFieldDependencies { get; init; } = true;

    public bool DiagnoseVerificationSources { get; init; } = false;
}
