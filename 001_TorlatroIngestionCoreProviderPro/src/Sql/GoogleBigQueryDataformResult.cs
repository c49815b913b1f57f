namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

// Result & scope records for BigQuery Dataform observation.
/// <summary>What the enumeration actually produced: the rows, plus the failures, the
/// projects never tried and the per-location repository counts that the rows alone
/// cannot show.</summary>
public sealed record GoogleBigQueryDataformResult(
    List<object[]> Rows,
    IReadOnlyList<GoogleBigQueryDataformFailure> Failures,
    IReadOnlyList<string> NotTriedProjects,
    bool EndpointUnreachable,
    IReadOnlyList<string>? Warnings = null)
{
    /// <summary>Every project with a retryable failure OR never tried — what the caller
    /// retries.</summary>
    public IReadOnlySet<string> UnconfirmedProjects =>
        Failures.Where(f => f.Retryable).Select(f => f.Project)
                .Concat(NotTriedProjects)
                .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Number of repositories skipped as out of scope; OutOfScopeSample names one of them.
    /// </summary>
    public int OutOfScopeSkipped { get; init; }

    /// <summary>One concrete repository skipped as out of scope, carried to the caller's
    /// summary.</summary>
    public string? OutOfScopeSample { get; init; }

    /// <summary>The locations actually enumerated.</summary>
    public IReadOnlyList<string> Locations { get; init; } = [];

    /// <summary>Projects the producer actually queried.</summary>
    public int ProjectsQueried { get; init; }

    /// <summary>Projects listed across all locations, before the out-of-scope skip.</summary>
    public int ProjectsListed { get; init; }

    /// <summary>Repository count PER enumerated location.</summary>
    public IReadOnlyDictionary<string, int> RepositoriesByLocation { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Sum over all enumerated locations, so an empty RepositoriesByLocation gives 0, e.g. {"us":
    /// 3, "eu": 2} gives 5.
    /// </summary>
    public int Repositories => RepositoriesByLocation.Values.Sum();

    /// <summary>Projects with at least ONE observed repository, compared
    /// case-insensitively.</summary>
    public IReadOnlySet<string> ProjectsWithRepositories { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-repository observation diagnostics, carried on the producer
    /// result.</summary>
    public GoogleBigQueryDataformDiagnostics Diagnostics { get; init; } = new();
}

/// <summary>Per-repository observation diagnostics for one run.</summary>
public sealed class GoogleBigQueryDataformDiagnostics
{
    /// <summary>
    /// Kept as lists rather than counters so ForgetProject can remove a single project's entries;
    /// the derived views are rebuilt on every read.
    /// </summary>
    private readonly List<(string Repository, GoogleBigQueryDataformRepositoryOutcome Outcome, string? AssetType)> _outcomes = [];
    private readonly List<(string Repository, bool Any, bool Used)> _releaseConfigs = [];
    private readonly List<(string Repository, string Type)> _skippedActions = [];

    /// <summary>
    /// Outcomes that were never recorded are absent from the dictionary, not present with zero;
    /// Count returns 0 for them.
    /// </summary>
    public IReadOnlyDictionary<GoogleBigQueryDataformRepositoryOutcome, int> Outcomes =>
        _outcomes.GroupBy(o => o.Outcome).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>ONE example repository per outcome (the first one recorded).</summary>
    public IReadOnlyDictionary<GoogleBigQueryDataformRepositoryOutcome, string> Samples =>
        _outcomes.GroupBy(o => o.Outcome).ToDictionary(g => g.Key, g => g.First().Repository);

    /// <summary>Studio asset kinds observed among Studio-backed repositories.
    /// A stable sorted dictionary keeps site summaries deterministic.</summary>
    public IReadOnlyDictionary<string, int> StudioAssetsByType =>
        new SortedDictionary<string, int>(
            _outcomes
                .Where(o => o.Outcome == GoogleBigQueryDataformRepositoryOutcome.StudioAsset)
                .GroupBy(o => o.AssetType ?? "")
                .ToDictionary(g => g.Key, g => g.Count()),
            StringComparer.Ordinal);

    /// <summary>
    /// Sorted by ordinal key so summaries list action types in a stable order whatever the
    /// recording order.
    /// </summary>
    public IReadOnlyDictionary<string, int> SkippedActionsByType =>
        new SortedDictionary<string, int>(
            _skippedActions.GroupBy(a => a.Type).ToDictionary(g => g.Key, g => g.Count()),
            StringComparer.Ordinal);

    public int WithoutReleaseConfig => _releaseConfigs.Count(r => !r.Any);
    /// <summary>
    /// Counts repositories that had release configs but none gave a usable result; those with no
    /// release config at all are counted by WithoutReleaseConfig instead.
    /// </summary>
    public int ReleaseConfigWithoutUsableResult => _releaseConfigs.Count(r => r.Any && !r.Used);
    public int Count(GoogleBigQueryDataformRepositoryOutcome outcome) => _outcomes.Count(o => o.Outcome == outcome);

    internal void Record(GoogleBigQueryDataformRepositoryOutcome outcome, string repository, string? assetType = null) =>
        _outcomes.Add((repository, outcome, assetType));

    internal void ReleaseConfigs(string repository, bool any, bool used) =>
        _releaseConfigs.Add((repository, any, used));

    internal void SkippedAction(string repository, string type) => _skippedActions.Add((repository, type));

    /// <summary>
    /// Drops every diagnostic recorded for one project, so a project that is later retried or
    /// discounted does not leave counts in Outcomes, the release-config totals or
    /// SkippedActionsByType.
    /// </summary>
    internal void ForgetProject(string project)
    {
        var prefix = "projects/" + project + "/";
        // Entries are matched by the "projects/{project}/" prefix, so only repository names in
        // that form are removed; the trailing slash keeps "p1" from also clearing "p10".
        _outcomes.RemoveAll(o => o.Repository.StartsWith(prefix, StringComparison.Ordinal));
        _releaseConfigs.RemoveAll(r => r.Repository.StartsWith(prefix, StringComparison.Ordinal));
        _skippedActions.RemoveAll(a => a.Repository.StartsWith(prefix, StringComparison.Ordinal));
    }
}
