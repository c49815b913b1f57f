using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Google;
using Google.Api.Gax;
using Google.Cloud.BigQuery.V2;
using System.Data;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed partial class GoogleBigQueryProvider : IProvider
{
    public const string Key = "core_google_bigquery";
    public const string Version = "1.0.0";

    private const string ConstPrefix = "_##DATASET##_";
    private const string RegionPrefix = "_##REGION##_";
    private const string ProjectPrefix = "_##PROJECT##_";
    private const string DatasetNamePrefix = "_##DATASET_NAME##_";
    private const string ProjectOncePrefix = "_##PROJECT_ONCE##_";
    private const string BaseOnlyPrefix = "_##BASE_ONLY##_";
    /// <summary>
    /// This is appended inside a WHERE clause, so it must start with " AND ".
    /// </summary>
    private const string BaseOnlyFilter = " AND table_type NOT IN ('MATERIALIZED VIEW', 'EXTERNAL')";
    private const string DatasetGovernancePlaceholder = "_##DATASET_GOVERNANCE_COLS##_";
    private const string TableGovernancePlaceholder = "_##TABLE_GOVERNANCE_COLS##_";
    private const string ViewGovernancePlaceholder = "_##VIEW_GOVERNANCE_COLS##_";
    private const string ColumnGovernancePlaceholder = "_##COLUMN_GOVERNANCE_COLS##_";
    private const string TableStoragePlaceholder = "_##TABLE_STORAGE_COLS##_";
    /// <summary>
    /// These keep the column list the same shape as the governance subqueries when those are not
    /// selected. The same holds for ColumnGovernanceNull and TableStorageNull, whose names and
    /// order must match their counterparts.
    /// </summary>
    private const string GovernanceDescLabelsNull = ", NULL as description, NULL as labels";

    private const string DatasetGovernanceCols =
        ",\r\n    (SELECT MAX(IF(so.option_name = 'description', so.option_value, NULL)) FROM `_##REGION##_`.INFORMATION_SCHEMA.SCHEMATA_OPTIONS so WHERE so.schema_name = '_##DATASET_NAME##_') as description," +
        "\r\n    (SELECT MAX(IF(so.option_name = 'labels', so.option_value, NULL)) FROM `_##REGION##_`.INFORMATION_SCHEMA.SCHEMATA_OPTIONS so WHERE so.schema_name = '_##DATASET_NAME##_') as labels";

    private const string TableGovernanceCols =
        ",\r\n    (SELECT MAX(IF(o.option_name = 'description', o.option_value, NULL)) FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLE_OPTIONS o WHERE o.table_catalog = t.table_catalog AND o.table_schema = t.table_schema AND o.table_name = t.table_name) as description," +
        "\r\n    (SELECT MAX(IF(o.option_name = 'labels', o.option_value, NULL)) FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLE_OPTIONS o WHERE o.table_catalog = t.table_catalog AND o.table_schema = t.table_schema AND o.table_name = t.table_name) as labels";

    private const string ViewGovernanceCols =
        ",\r\n    (SELECT MAX(IF(o.option_name = 'description', o.option_value, NULL)) FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLE_OPTIONS o WHERE o.table_catalog = v.table_catalog AND o.table_schema = v.table_schema AND o.table_name = v.table_name) as description," +
        "\r\n    (SELECT MAX(IF(o.option_name = 'labels', o.option_value, NULL)) FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLE_OPTIONS o WHERE o.table_catalog = v.table_catalog AND o.table_schema = v.table_schema AND o.table_name = v.table_name) as labels";

    /// <summary>
    /// Matching field_path to column_name reads the top-level field only, giving one row per column
    /// rather than one per nested path.
    /// </summary>
    private const string ColumnGovernanceCols =
        ",\r\n    (SELECT p.description FROM `_##DATASET##_`.INFORMATION_SCHEMA.COLUMN_FIELD_PATHS p WHERE p.table_catalog = c.table_catalog AND p.table_schema = c.table_schema AND p.table_name = c.table_name AND p.column_name = c.column_name AND p.field_path = c.column_name) as description," +
        "\r\n    (SELECT NULLIF(NULLIF(TO_JSON_STRING(p.policy_tags), '[]'), 'null') FROM `_##DATASET##_`.INFORMATION_SCHEMA.COLUMN_FIELD_PATHS p WHERE p.table_catalog = c.table_catalog AND p.table_schema = c.table_schema AND p.table_name = c.table_name AND p.column_name = c.column_name AND p.field_path = c.column_name) as policy_tags," +
        "\r\n    (SELECT NULLIF(NULLIF(TO_JSON_STRING(p.data_governance_tags), '[]'), 'null') FROM `_##DATASET##_`.INFORMATION_SCHEMA.COLUMN_FIELD_PATHS p WHERE p.table_catalog = c.table_catalog AND p.table_schema = c.table_schema AND p.table_name = c.table_name AND p.column_name = c.column_name AND p.field_path = c.column_name) as data_governance_tags";

    private const string ColumnGovernanceNull = ", NULL as description, NULL as policy_tags, NULL as data_governance_tags";

    /// <summary>
    /// The __NULL__ and __UNPARTITIONED__ partitions are excluded. partition_count becomes NULL
    /// instead of 0 when no real partitions remain, so an unpartitioned table reports no partition
    /// metrics here.
    /// </summary>
    private const string TableStorageCols =
        ",\r\n    (SELECT NULLIF(COUNT(*), 0) FROM `_##DATASET##_`.INFORMATION_SCHEMA.PARTITIONS pt WHERE pt.table_catalog = t.table_catalog AND pt.table_schema = t.table_schema AND pt.table_name = t.table_name AND pt.partition_id IS NOT NULL AND pt.partition_id NOT IN ('__NULL__', '__UNPARTITIONED__')) as partition_count," +
        "\r\n    (SELECT SUM(pt.total_rows) FROM `_##DATASET##_`.INFORMATION_SCHEMA.PARTITIONS pt WHERE pt.table_catalog = t.table_catalog AND pt.table_schema = t.table_schema AND pt.table_name = t.table_name AND pt.partition_id IS NOT NULL AND pt.partition_id NOT IN ('__NULL__', '__UNPARTITIONED__')) as row_count," +
        "\r\n    (SELECT SUM(pt.total_logical_bytes) FROM `_##DATASET##_`.INFORMATION_SCHEMA.PARTITIONS pt WHERE pt.table_catalog = t.table_catalog AND pt.table_schema = t.table_schema AND pt.table_name = t.table_name AND pt.partition_id IS NOT NULL AND pt.partition_id NOT IN ('__NULL__', '__UNPARTITIONED__')) as total_logical_bytes," +
        "\r\n    (SELECT SUM(pt.total_billable_bytes) FROM `_##DATASET##_`.INFORMATION_SCHEMA.PARTITIONS pt WHERE pt.table_catalog = t.table_catalog AND pt.table_schema = t.table_schema AND pt.table_name = t.table_name AND pt.partition_id IS NOT NULL AND pt.partition_id NOT IN ('__NULL__', '__UNPARTITIONED__')) as total_physical_bytes," +
        "\r\n    (SELECT MAX(pt.last_modified_time) FROM `_##DATASET##_`.INFORMATION_SCHEMA.PARTITIONS pt WHERE pt.table_catalog = t.table_catalog AND pt.table_schema = t.table_schema AND pt.table_name = t.table_name AND pt.partition_id IS NOT NULL AND pt.partition_id NOT IN ('__NULL__', '__UNPARTITIONED__')) as storage_last_modified";

    private const string TableStorageNull = ", NULL as partition_count, NULL as row_count, NULL as total_logical_bytes, NULL as total_physical_bytes, NULL as storage_last_modified";

    private const string LineageFqnPrefix = "bigquery:";
    /// <summary>
    /// Escaped as C#, so the runtime value is the three characters | \ |.
    /// </summary>
    private const string ObjectKeySeparator = "|\\|";
    private const int LinkBatchSize = 100;
    internal const int LineageMaxConcurrency = 8;
    internal const int LineageBreakerThreshold = 5;
    private const int LineageQuotaMaxAttempts = 8;
    private const int SampleErrorMaxLength = 300;
    internal const int LineageProgressStepPercent = 25;
    internal const int LineageForeignSampleCount = 3;
    private const string DataformBase = "https://dataform.googleapis.com/v1beta1";
    internal const int DataformUnreachableThreshold = 2;
    internal const int DataformMaxAttempts = 3;
    internal const string AllDataformLocations = "-";
    internal const string StudioAssetLabel = "single-file-asset-type";
    internal const string OperationsRelationType = "OPERATIONS";
    internal const int DataformRelationTypeColumn = 5;
    internal const int DataformTargetColumn = 6;
    internal const int DataformDependenciesColumn = 7;
    internal const int DataformDefinitionColumn = 10;
    internal const int DataformRepositoryProjectColumn = 11;
    internal const int DataformRepositoryColumn = 12;
    internal const int DataformRowWidth = 13;
    internal const int CompilationResultSearchMaxPages = 10;
    internal const int CompilationResultFallbackMaxPages = 5;
    internal const int DataformMaxPages = 1000;

    public GoogleBigQueryProviderSettings Settings { get; }

    /// <summary>
    /// How the <c>Region</c> setting was configured (see <see cref="GoogleBigQueryRegionMode"/>).
    /// Parsed on first use; parsing can throw.
    /// </summary>
    internal GoogleBigQueryRegionSetting RegionSetting =>
        _regionSetting ??= GoogleBigQueryRegionSetting.Parse(Settings.Region);

    /// <summary>
    /// True for the two multi-location modes, where one fetch has to go at several projects /
    /// locations: a region-scoped <c>INFORMATION_SCHEMA</c> view answers for one region only, so
    /// every metadata request is repointed instead of being addressed once up front.
    /// </summary>
    private bool MultiLocation => RegionSetting.Mode != GoogleBigQueryRegionMode.Single;

    private readonly GoogleBigQueryProviderConnectionOptions _connectionOptions;
    private BigQueryClient? _client;
    private readonly Google.Apis.Http.IHttpClientFactory? _httpClientFactory;
    private string _dataSetPrefix;
    private string _regionWithPrefix;
    private string _regionBare;
    private string _project;
    private string _datasetName;
    private bool _projectOnce;
    private GoogleBigQueryRegionSetting? _regionSetting;
    private GoogleBigQueryProjectSelector? _projectsSelector;
    private GoogleBigQueryProjectSelector? _dataformSelector;
    private IReadOnlyList<string>? _resolvedProjects;
    private IReadOnlyList<string>? _resolvedDataformProjects;
    private IReadOnlyList<string>? _visibleProjects;
    private readonly HashSet<string> _projectFirstScope = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _datasetLocations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<List<string>>> _listings = new(StringComparer.Ordinal);
    private readonly HashSet<string> _listedProjects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, string>> _refusedLocations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _datasetsPerLocation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _unlocatedDatasets = new(StringComparer.Ordinal);
    private readonly SortedSet<string> _unaddressableDatasets = new(StringComparer.Ordinal);
    private HashSet<string> _bareFilters = new(StringComparer.Ordinal);
    private HashSet<string> _pins = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _notConfirmedGone = new(StringComparer.Ordinal);
    private List<string> _scannedProjects = [];
    private HashSet<string> _scannedScope = new(StringComparer.Ordinal);

    internal bool DataformQueryRegistered { get; set; } = true;

    /// <summary>
    /// Base pause before retrying a transient failure; it doubles with each attempt and is
    /// jittered. Settable, so a test does not sit through the wait.
    /// </summary>
    internal TimeSpan QueryRetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// This dictionary ignores case, unlike the ordinal collections above. Project keys that differ
    /// only in case collide here.
    /// </summary>
    private readonly Dictionary<string, string> _unreadableProjects = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Attempts at one query before giving it up: the first try and four retries on a
    /// transient error.
    /// </summary>
    internal const int QueryMaxAttempts = 5;

    internal TimeSpan DataformRetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    public GoogleBigQueryProvider(GoogleBigQueryProviderConnectionOptions connectionOptions, GoogleBigQueryProviderSettings settings,
        Google.Apis.Http.IHttpClientFactory? httpClientFactory = null)
    {
        _connectionOptions = connectionOptions;
        _httpClientFactory = httpClientFactory;
        Settings = settings;
        _dataSetPrefix = "";
        _regionWithPrefix = "";
        _regionBare = "";
        _project = "";
        _datasetName = "";
    }

    /// <summary>
    /// The project the queries of this run are aimed at. See <see cref="ResolveDefaultProject"/>.
    /// </summary>
    internal string DefaultProject => ResolveDefaultProject().Project;

    /// <summary>
    /// <see cref="DefaultProject"/> and where it came from: Connection <c>ProjectId</c>, else the
    /// first literal project of <c>Projects</c>, else the service-account key's own project.
    /// </summary>
    internal (string Project, DefaultProjectSource Source) ResolveDefaultProject()
    {
        // Precedence is ProjectId, then the first literal of Projects, then the key's project_id.
        // Regex entries never choose the job project, because ConfiguredProjects drops them.
        if (ExplicitProjectId() is { } explicitId)
            return (explicitId, DefaultProjectSource.ConnectionProjectId);

        // "First" is in the selector's literal order. The fallback message describes this as
        // ordinal order.
        if (ConfiguredProjects().FirstOrDefault() is { } first)
            return (first, DefaultProjectSource.FirstOfProjects);

        if (ServiceAccountKeyProject() is { } keyProject)
            return (keyProject, DefaultProjectSource.ServiceAccountKey);

        throw new ArgumentException(
            "Google BigQuery: no project to run in. Set Connection 'ProjectId', list the projects to scan in the 'Projects' setting, or use a service-account key that carries 'project_id'.");
    }

    /// <summary>
    /// Explains why jobs run in a project that Connection <c>ProjectId</c> did not name;
    /// <c>null</c> when it did.
    /// </summary>
    internal string? DescribeDefaultProjectFallback()
    {
        var (project, source) = ResolveDefaultProject();
        var byPattern = ProjectsSelector.HasPatterns;
        var reason = source switch
        {
            DefaultProjectSource.FirstOfProjects => $"Connection 'ProjectId' is not set, so BigQuery jobs run (and are billed) in '{project}', " +
                $"the first {(byPattern ? "literal project id" : "project")} of the 'Projects' setting in ordinal order. " +
                "Set 'ProjectId' to run them elsewhere.",
            DefaultProjectSource.ServiceAccountKey => $"Connection 'ProjectId' is not set and 'Projects' {(byPattern ? "has no literal project id ('regex:' entries never choose it)" : "is empty")}, " +
                $"so BigQuery jobs run (and are billed) in '{project}', the service-account key's own project. " +
                "Set 'ProjectId' to run them elsewhere.",
            _ => null
        };

        return reason;
    }

    /// <summary>
    /// The connection's <c>ProjectId</c>, or <c>null</c> when unset.
    /// </summary>
    private string? ExplicitProjectId()
    {
        // A whitespace-only ProjectId counts as unset, so it falls back instead of aiming jobs at
        // a blank project.
        if (_connectionOptions.GetConnectionStringProperties().TryGetValue(
                "ProjectId", out var value) &&
            !string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return null;
    }

    /// <summary>
    /// The literal project ids of <c>Projects</c>, <c>regex:</c> entries dropped.
    /// </summary>
    private List<string> ConfiguredProjects()
    {
        return ProjectsSelector.Literals.ToList();
    }

    /// <summary>The parsed <c>Projects</c> setting, parsed on first use. Parsing can throw.</summary>
    private GoogleBigQueryProjectSelector ProjectsSelector =>
        _projectsSelector ??= GoogleBigQueryProjectSelector.Parse(
            "Projects", Settings.Projects);

    /// <summary>The parsed <c>DataformProjects</c> setting. Parsing can throw: see <see cref="ProjectsSelector"/>.</summary>
    private GoogleBigQueryProjectSelector DataformSelector =>
        _dataformSelector ??= GoogleBigQueryProjectSelector.Parse(
            "DataformProjects", Settings.DataformProjects);

    /// <summary>
    /// Lists the projects the service account can see; when unset, the BigQuery client's
    /// <c>projects.list</c> is used. A test swaps in a fixed answer.
    /// </summary>
    internal Func<CancellationToken, Task<IReadOnlyList<string>>>? ProjectLister { get; set; }

    /// <summary>
    /// <c>Projects</c> resolved: the literal project ids kept as written, and
    /// each <c>regex:</c> entry expanded against the projects the service account can list.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ResolvedProjects(CancellationToken ct = default)
    {
        if (_resolvedProjects != null) return _resolvedProjects;

        var projects = ProjectsSelector;
        // The Dataform selector is resolved only when lineage is scanned and the Dataform query is
        // registered. Otherwise _resolvedDataformProjects stays null, and the Dataform
        // no-longer-listed and pattern-project checks report nothing.
        var dataform = Settings.ScanLineage && DataformQueryRegistered
            ? DataformSelector
            : null;

        // projects.list is called only when some selector has a regex entry. With literals only,
        // resolution runs against an empty visible list and needs no listing permission.
        var visible = projects.HasPatterns || (dataform?.HasPatterns ?? false)
            ? await VisibleProjects(ct)
            : [];

        var resolved = projects.Resolve(visible);
        // This is stored before _resolvedProjects. The cache check above keys on _resolvedProjects
        // alone, so both must be set together in one pass.
        _resolvedDataformProjects = dataform?.Resolve(visible);

        _resolvedProjects = resolved;
        return resolved;
    }

    /// <summary>Each selector's resolved match, for the start-of-run log line.</summary>
    internal IReadOnlyList<string> DescribeResolvedProjects()
    {
        var lines = new List<string>();

        if (_resolvedProjects != null && ProjectsSelector.HasPatterns)
            lines.Add(DescribeResolved(ProjectsSelector, _resolvedProjects));

        if (_resolvedDataformProjects != null && DataformSelector.HasPatterns)
            lines.Add(DescribeResolved(DataformSelector, _resolvedDataformProjects));

        return lines;
    }

    /// <summary>
    /// The previously scanned projects a <c>regex:</c> entry of <c>Projects</c> still selects
    /// but that neither this run's resolution nor its scan found.
    /// </summary>
    internal IReadOnlyList<string> ProjectsNoLongerListed(IEnumerable<string> previousProjects)
    {
        return NoLongerListed(ProjectsSelector, _resolvedProjects, _scannedProjects, previousProjects);
    }

    /// <summary>
    /// Whether <c>DataformProjects</c> holds <c>regex:</c> entries.
    /// </summary>
    internal bool HasDataformProjectPatterns => DataformSelector.HasPatterns;

    /// <summary>
    /// <see cref="ProjectsNoLongerListed"/>, but over <c>DataformProjects</c>.
    /// </summary>
    internal IReadOnlyList<string> DataformProjectsNoLongerListed(IEnumerable<string> previousProjects)
    {
        return NoLongerListed(DataformSelector, _resolvedDataformProjects, this.DataformProjects(), previousProjects);
    }

    /// <summary>
    /// The pattern-selected Dataform projects to treat as known: those with repositories in
    /// this scan, plus previously recorded ones whose repositories could not be confirmed.
    /// <c>null</c> when <c>DataformProjects</c> has no <c>regex:</c> entries or was not resolved.
    /// </summary>
    internal IReadOnlyList<string>? DataformPatternProjects(
        IReadOnlySet<string> withRepositories, IReadOnlySet<string> unconfirmed, IEnumerable<string> previouslyRecorded)
    {
        if (_resolvedDataformProjects == null || !DataformSelector.HasPatterns)
            return null;

        var keep = new HashSet<string>(withRepositories, StringComparer.OrdinalIgnoreCase);
        // A previously recorded project is kept only if its repositories could not be confirmed.
        // One that was confirmed to have none drops out.
        keep.UnionWith(previouslyRecorded.Where(unconfirmed.Contains));

        // The result is limited to projects a pattern selects, so literal entries are never
        // returned here.
        return _resolvedDataformProjects
            .Where(p => DataformSelector.SelectsByPattern(p) && keep.Contains(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Shared by both setting types: the previous projects <paramref name="selector"/> still
    /// selects by pattern but that are neither in <paramref name="resolved"/> nor in
    /// <paramref name="presentAnyway"/>.
    /// </summary>
    private static IReadOnlyList<string> NoLongerListed(
        GoogleBigQueryProjectSelector selector, IReadOnlyList<string>? resolved,
        IEnumerable<string> presentAnyway, IEnumerable<string> previousProjects)
    {
        // Without a resolution this run, or without patterns, nothing is reported as gone. A
        // literal entry can never drop out by not being listed.
        if (resolved == null || !selector.HasPatterns) return [];

        // Membership here is case-insensitive, while the output order is ordinal. Ids differing
        // only in case count as the same project.
        var now = new HashSet<string>(resolved, StringComparer.OrdinalIgnoreCase);
        // Projects reached anyway, such as by the scan itself or by a Dataform listing, are not
        // reported, even when projects.list omitted them.
        now.UnionWith(presentAnyway);

        return previousProjects
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => !now.Contains(p) && selector.SelectsByPattern(p))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The message that stops a diff scan when previously scanned projects are no longer
    /// listed. Nothing has been removed when it is thrown.
    /// </summary>
    internal string DescribeNoLongerListed(string settingName,
        IReadOnlyList<string> projects, string what)
    {
        var selector = settingName == "DataformProjects"
            ? DataformSelector : ProjectsSelector;
        // Each project is mapped to the include patterns that select it. The patterns are
        // de-duplicated, so a pattern matching several missing projects is named once.
        var matches = projects.SelectMany(selector.IncludesMatching).Distinct(StringComparer.Ordinal).ToList();

        return $"Google BigQuery: project(s) [{string.Join(", ", projects)}] were scanned by the previous run and are still " +
              $"selected by {string.Join(", ", matches.Select(e => "'" + e + "'"))} in '{settingName}', but are not listed by projects.list " +
              $"(lost project-level role or BigQuery API disabled?). The scan was stopped before anything was removed: this diff ingestion would delete " +
              $"{what} from them. Restore access, list them as literal project ids (a dataset-level grant alone never makes a project listable), or exclude them with '!regex:' / narrow the pattern to accept the deletion.";
    }

    private string DescribeResolved(GoogleBigQueryProjectSelector selector,
        IReadOnlyList<string> resolved)
    {
        var count = selector.Literals.Count;
        var result = $"'{selector.SettingName}' resolved to {GoogleBigQueryProjectSelector.Names(resolved, LinkBatchSize)}: {count} literal project id(s) " +
            $"and the projects matching {string.Join(", ", selector.Includes)}";

        if (selector.Excludes.Count > 0)
            result += " but not " + string.Join(", ", selector.Excludes);

        // The visible count is 0 when listing never ran, which happens when this selector had no
        // patterns.
        return result + $", out of {_visibleProjects?.Count ?? 0} project(s) this service account can list.";
    }

    /// <summary>
    /// The projects the service account can list, listed once and kept. Any failure other
    /// than cancellation stops the scan.
    /// </summary>
    private async Task<IReadOnlyList<string>> VisibleProjects(CancellationToken ct)
    {
        // The result is cached for the provider's lifetime, so projects.list runs at most once per
        // run even when both selectors have patterns. Only a success is cached; a failure throws
        // before anything is stored.
        if (_visibleProjects != null) return _visibleProjects;

        try
        {
            var listed = ProjectLister != null
                ? await ProjectLister(ct)
                : await ListProjectsWithClient(ct);

            // The list is blank-free, trimmed, de-duplicated and ordinal-sorted before it is kept.
            // Pattern resolution and the count in DescribeResolved both see this cleaned set.
            _visibleProjects = listed
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "Google BigQuery: the projects visible to the service account could not be listed (BigQuery API projects.list), " +
                "so the 'regex:' entries of 'Projects'/'DataformProjects' could not be resolved. The scan was stopped rather than run on fewer projects: " +
                $"a diff ingestion would delete everything previously scanned from the missing ones. The next scan tries again. Error: {ex.Message}", ex);
        }

        return _visibleProjects;
    }

    private async Task<List<string>> ListProjectsWithClient(CancellationToken ct)
    {
        // ListProjectsWithClient needs CreateClient to have run first. When a ProjectLister is
        // set, this path is not reached.
        var client = _client ?? throw new NullReferenceException("Google BigQuery client is null");
        var ids = new List<string>();
        await foreach (var project in client.ListProjectsAsync().WithCancellation(ct))
            ids.Add(project.ProjectId);
        return ids;
    }

    private string? ServiceAccountKeyProject()
    {
        // Only a non-blank JSON string is accepted. A numeric or missing project_id falls through
        // to the ArgumentException in ResolveDefaultProject.
        if (_connectionOptions.ServiceAccountKey?["project_id"] is { Type: Newtonsoft.Json.Linq.JTokenType.String } token && (string?)token is string text && !string.IsNullOrWhiteSpace(text))
            return text.Trim();

        return null;
    }

    public async Task TestConnection(CancellationToken ct = default)
    {
        try
        {
            await CreateClient();
            await RunQuery("SELECT 1;");
        }
        catch (Exception ex)
        {
            var job = TryDescribeJobProject();
            // Messages are flattened into one string two inner levels deep, and the original
            // exception is not attached as the inner exception.
            throw new Exception($"Cannot open connection to Google BigQuery{job} : {ex.Message} : {ex.InnerException?.Message} : {ex.InnerException?.InnerException?.Message}");
        }
    }

    /// <summary>
    /// The project a failing connection test was sending its job to. If naming which project
    /// that is turns out to fail as well, the original error is still the one that finishes.
    /// </summary>
    private string TryDescribeJobProject()
    {
        // ResolveDefaultProject throws ArgumentException when no project can be found. That case
        // yields an empty suffix, so the connection error being built is what gets reported.
        try
        {
            var (project, source) = ResolveDefaultProject();

            var suffix = source switch
            {
                DefaultProjectSource.FirstOfProjects =>
                    ", chosen because Connection 'ProjectId' is not set: the first of 'Projects'",
                DefaultProjectSource.ServiceAccountKey =>
                    ", chosen because Connection 'ProjectId' is not set: the service-account key's project",
                _ => ""
            };

            return $" (job project '{project}'{suffix}; jobs need bigquery.jobs.create there)";
        }
        catch (ArgumentException)
        {
            return "";
        }
    }

    public async Task Open(CancellationToken ct = default)
    {
        // Region is checked before InitializeRegion, because RegionSetting parses it and
        // InitializeRegion reads DefaultProject, which can throw on its own.
        if (string.IsNullOrWhiteSpace(Settings.Region))
            throw new ArgumentException("Region is required for Google BigQuery provider. Set the 'Region' field in datasource settings (e.g., 'europe-west3').");

        InitializeRegion();
        await CreateClient();
        await TestConnection(ct);
    }

    internal void InitializeRegion()
    {
        // In List mode the first listed location is the initial target. In Auto mode there is no
        // fixed region, so the qualifier stays empty and requests are repointed per location (see
        // MultiLocation).
        _regionBare = RegionSetting.Mode switch
        {
            GoogleBigQueryRegionMode.List => GoogleBigQueryRegionSetting.Qualifier(RegionSetting.Locations[0]),
            GoogleBigQueryRegionMode.Auto => string.Empty,
            _ => "region-" + Settings.Region
        };
        // The result is "<project>.region-xyz" in Location mode, for example
        // "p1.region-europe-west3". In Auto mode it is "p1." with an empty qualifier. It depends
        // on DefaultProject, so it must run after the settings and connection options are in
        // place.
        _regionWithPrefix = DefaultProject + "." + _regionBare;
    }

    /// <summary>
    /// Runs a query in place of the BigQuery client; set by tests.
    /// </summary>
    internal Func<string, Task<BigQueryResults>>? QueryRunner { get; set; }

    public Task<BigQueryResults> RunQuery(string query)
    {
        return RunQuery(query, CancellationToken.None);
    }

    /// <summary>Reports each time a failure qualifies for a retry, before the wait. For tests.</summary>
    internal Action<int, TimeSpan, GoogleApiException>? QueryRetrying { get; set; }

    /// <summary>
    /// Runs one query. Only what Google marks as temporary is repeated, up to
    /// <see cref="QueryMaxAttempts"/> attempts; an exceeded quota is not retried.
    /// </summary>
    public async Task<BigQueryResults> RunQuery(string query, CancellationToken ct)
    {
        var attempt = 1;
        // Only a successful return or an exception leaves this loop. The attempt counter is the
        // sole bound, and it is checked in the catch filter.
        do
        {
            try
            {
                return await RunQueryOnce(query, ct);
            }
            catch (GoogleApiException ex) when (attempt < QueryMaxAttempts && !ct.IsCancellationRequested && IsRetryable(ex))
            {
                var delay = RetryDelay(attempt);
                QueryRetrying?.Invoke(attempt, delay, ex);
                // The wait observes the token, so cancelling during backoff ends the loop with an
                // OperationCanceledException instead of another attempt.
                await Task.Delay(delay, ct);
                attempt++;
            }
        } while (true);
    }

    private static bool IsRetryable(GoogleApiException e)
    {
        return Operation.BigQueryOperation.IsTransientApiError(e) && !Operation.BigQueryOperation.IsQuotaExceeded(e);
    }

    /// <summary>Exponential backoff with random jitter, so queries sharing the quota do not retry in unison.</summary>
    private TimeSpan RetryDelay(int attempt)
    {
        var jitter = 0.75 + System.Random.Shared.NextDouble() / 2;
        // Doubles the base pause per attempt and scales it by a jitter factor in [0.75, 1.25).
        // With the default 1 s base, attempt 1 waits 0.75–1.25 s, attempt 2 waits 1.5–2.5 s, and
        // attempt 4 (the last wait before the fifth try) waits 6–10 s. The shift needs attempt ≥
        // 1.
        return TimeSpan.FromTicks((long)(QueryRetryDelay.Ticks * (1L << (attempt - 1)) * jitter));
    }

    private async Task<BigQueryResults> RunQueryOnce(string query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The test runner takes no token itself. WaitAsync still lets cancellation end the wait.
        if (QueryRunner != null)
            return await QueryRunner(query).WaitAsync(ct);
        if (_client == null)
            throw new NullReferenceException("Google BigQuery client is null");

        return await _client.ExecuteQueryAsync(query,
            parameters: null,
            queryOptions: QueryOptionsOf(Settings),
            cancellationToken: ct);
    }

    /// <summary>
    /// <c>null</c> keeps the default, where every query creates a job;
    /// <see cref="JobCreationMode.JobCreationOptional"/> lets a query run without one.
    /// See <see cref="GoogleBigQueryProviderSettings.JobCreationOptional"/>.
    /// </summary>
    internal static QueryOptions? QueryOptionsOf(GoogleBigQueryProviderSettings settings)
    {
        // When the option is off, null keeps the client's default behaviour, in which every query
        // creates a job.
        if (!settings.JobCreationOptional)
            return null;

        return new QueryOptions
        {
            JobCreationMode = JobCreationMode.JobCreationOptional
        };
    }

    public void Close()
    {
        // Dispose is null-safe when Open never created a client. The field is not cleared
        // afterwards.
        _client?.Dispose();
    }
}
