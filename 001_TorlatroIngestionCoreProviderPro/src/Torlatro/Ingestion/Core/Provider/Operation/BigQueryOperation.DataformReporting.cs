using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Operation;

/// <summary>
/// Google BigQuery provider: projects, datasets, tables/views, routines, plus table-level lineage
/// from per-table Data-Lineage queries aggregated to table granularity.
/// </summary>
public sealed partial class BigQueryOperation : IIngestionOperation
{
    /// <summary>
    /// What to report about a Dataform enumeration, or null when there is nothing to report: failures, projects
    /// that were not tried, or warnings.
    /// Access problems are grouped as one line that tells the service account what to grant;
    /// the other failures are summarized on one short line.
    /// </summary>
    internal static string? DescribeDataformOutcome(GoogleBigQueryDataformResult result)
    {
        // Warnings may be null, and an empty list stands in for it. Failures and NotTriedProjects
        // are read directly, so they must never be null.
        var warnings = result.Warnings ?? [];
        if (result.Failures.Count == 0 && result.NotTriedProjects.Count == 0 && warnings.Count == 0)
            return null;

        var parts = new List<string>();

        // Access failures are grouped apart because their remedy is the same grant on every
        // project. The rest are listed with a count.
        var access = result.Failures.Where(f => f.IsAccessProblem).ToList();
        if (access.Count > 0)
        {
            parts.Add(
                $"Dataform could not be read in [{string.Join("; ",
                    access.Select(f => $"{DescribeDataformFailure(f)}: {f.Error}"))}]: the Dataform API (dataform.googleapis.com) "
                + "is not enabled there or the service account has no access. Grant roles/dataform.viewer to load its Dataform models; if "
                + "Dataform is not used there, ignore this.");
        }

        var other = result.Failures.Where(f => !f.IsAccessProblem).ToList();
        if (other.Count > 0)
        {
            parts.Add($"Dataform models could not be read for {other.Count} project(s)/repositor(ies) "
                      + $"[{string.Join("; ", other.Select(f => $"{DescribeDataformFailure(f)}: {f.Error}"))}]; models from the other projects were loaded.");
        }

        // Warnings follow the failures, and all parts are joined with single spaces into one line.
        parts.AddRange(warnings);

        var message = string.Join(" ", parts);

        // The unreachable-endpoint sentence is added only when EndpointUnreachable is set. If that
        // flag is false, projects that were not tried make this method return a message but are
        // never named in it.
        if (result.EndpointUnreachable)
        {
            message += $" dataform.googleapis.com looks unreachable from this host, so {result.NotTriedProjects.Count} "
                       + $"more project(s) were not tried [{string.Join(", ", result.NotTriedProjects)}]. If the host "
                       + "reaches Google APIs through Private Google Access / Private Service Connect, add a DNS record "
                       + "for dataform.googleapis.com pointing at that endpoint.";
        }

        return message;
    }

    /// <summary>
    /// One line that says what was enumerated and what came of it. When listing failed everywhere and nothing was
    /// loaded, this is the line that turns "something vanished" into a reason.
    /// </summary>
    internal static string DescribeDataformSummary(GoogleBigQueryDataformResult result)
    {
        // "-" in the locations stands for every location, so the location count and list are
        // dropped from the scope text.
        var scope = result.Locations.Contains("-")
            ? $"{result.ProjectsQueried} project(s) in all locations"
            : $"{result.ProjectsQueried} project(s) x {result.Locations.Count} location(s) [{string.Join(", ", result.Locations)}]";

        // A zero count takes its own branch so that no empty "()" location breakdown is printed.
        var repositories = result.Repositories == 0
            ? "0 repositories"
            : $"{result.Repositories} repositor{(result.Repositories == 1 ? "y" : "ies")} "
              + $"({string.Join(", ", result.RepositoriesByLocation.Select(kv => $"{kv.Key}: {kv.Value}"))})";

        var access = result.Failures.Count(f => f.IsAccessProblem);
        var transport = result.Failures.Count(f => f.Transport);
        // Transient means retryable and neither transport nor access, so no failure lands in both
        // the transport and the transient counts.
        var transient = result.Failures.Count(f => !f.Transport && !f.IsAccessProblem && f.Retryable);
        // Whatever is not counted as access, transport or transient is counted as "other", so the
        // four counts always add up to Failures.Count. A failure that is both transport and access
        // is counted twice, which can make "other" negative; it is then left out of the line.
        var other = result.Failures.Count - access - transport - transient;

        var failureParts = new List<string>();
        if (access > 0) failureParts.Add($"{access} access (403/404)");
        if (transient > 0) failureParts.Add($"{transient} transient");
        if (transport > 0) failureParts.Add($"{transport} transport");
        if (other > 0) failureParts.Add($"{other} other");
        var failures = failureParts.Count == 0 ? "no failures" : "failures: " + string.Join(", ", failureParts);
        // Projects that were not tried are reported on top of the failure counts, even when the
        // counts say "no failures".
        if (result.NotTriedProjects.Count > 0)
            failures += $", {result.NotTriedProjects.Count} project(s) not tried (endpoint unreachable)";

        return $"Dataform: {scope} queried: {repositories}, {result.Rows.Count} model(s) emitted, "
               + $"{result.OutOfScopeSkipped} skipped (target dataset not scanned), {failures}."
               + DescribeDataformRepositories(result.Diagnostics);
    }

    /// <summary>
    /// The per-repository breakdown of how each Dataform repository was read, so a repository that ends up without models
    /// reads differently from one listed but never compiled and from one that compiled without any relation-producing action.
    /// Empty when no repository was counted.
    /// </summary>
    internal static string DescribeDataformRepositories(GoogleBigQueryDataformDiagnostics diagnostics)
    {
        // Outcomes follow DataformOutcomeOrder, and those with a zero count are left out.
        var listed = DataformOutcomeOrder.Where(o => diagnostics.Count(o) > 0).Select(o => o switch
        {
            // Studio assets are broken down by type, so the breakdown names what they were.
            GoogleBigQueryDataformRepositoryOutcome.StudioAsset =>
                $"{diagnostics.Count(o)} {DataformOutcomeShort(o)} (" + string.Join(", "
                    , diagnostics.StudioAssetsByType.Select(kv => $"{kv.Value} {kv.Key}")) + ")",
            _ => $"{diagnostics.Count(o)} {DataformOutcomeShort(o)}"
        }).ToList();

        // An empty string lets the caller append this result without adding anything when no
        // repository was counted.
        if (listed.Count == 0)
            return "";

        var note = new List<string>();
        if (diagnostics.WithoutReleaseConfig > 0)
            note.Add($"{diagnostics.WithoutReleaseConfig} without a release configuration");
        if (diagnostics.ReleaseConfigWithoutUsableResult > 0)
            note.Add($"{diagnostics.ReleaseConfigWithoutUsableResult} whose release configurations have no "
                     + "usable released compilation");

        var detail = " Repositories: " + string.Join(", ", listed);
        if (note.Count > 0) detail += "; " + string.Join(", ", note);
        detail += ".";

        // Skipped action types are reported even when no note is present. Only their counts per
        // type are shown.
        if (diagnostics.SkippedActionsByType.Count > 0)
        {
            detail += " Compiled actions that are not models: "
                      + string.Join(", ", diagnostics.SkippedActionsByType.Select(kv => $"{kv.Value} {kv.Key}")) + ".";
        }

        return detail;
    }

    /// <summary>
    /// The fallback prints the enum name, so an outcome added without a text still shows up in the
    /// log.
    /// </summary>
    private static string DataformOutcomeShort(GoogleBigQueryDataformRepositoryOutcome outcome) => outcome switch
    {
        GoogleBigQueryDataformRepositoryOutcome.Models => "with models",
        GoogleBigQueryDataformRepositoryOutcome.StudioAsset => "BigQuery Studio code assets without models",
        GoogleBigQueryDataformRepositoryOutcome.NeverCompiled => "never compiled",
        GoogleBigQueryDataformRepositoryOutcome.OnlyWorkspaceCompilations => "with only developer-workspace compilations",
        GoogleBigQueryDataformRepositoryOutcome.OnlyFailedCompilations => "whose Git-branch compilations all failed",
        GoogleBigQueryDataformRepositoryOutcome.NoRelationActions => "whose compilation creates no table or view",
        _ => outcome.ToString()
    };

    private static string DataformOutcomeReason(GoogleBigQueryDataformRepositoryOutcome outcome) => outcome switch
    {
        GoogleBigQueryDataformRepositoryOutcome.NeverCompiled =>
            "they have never been compiled (no release configuration with a released compilation, and no compilation result "
            + "at all). Models are read from the compilation of a release configuration, else from the newest compilation of "
            + "the repository's Git branch; create a release configuration in the repository.",
        GoogleBigQueryDataformRepositoryOutcome.OnlyWorkspaceCompilations =>
            "they have only been compiled from developer workspaces (no release configuration with a released compilation). "
            + "Workspace compilations are not read: they reflect a developer's uncommitted work and can point at development "
            + "datasets. Create a release configuration that compiles the repository's branch (it does not have to be "
            + "scheduled).",
        GoogleBigQueryDataformRepositoryOutcome.OnlyFailedCompilations =>
            "every compilation of their Git branch has compilation errors and no release configuration has a released "
            + "compilation. Fix the compilation errors, or release a compilation through a release configuration.",
        GoogleBigQueryDataformRepositoryOutcome.NoRelationActions =>
            "their compiled workflow creates no table or view: no table, view or incremental-table action and no operations "
            + "action with an output (only assertions, declarations or operations without output; see the action counts "
            + "above), so there is nothing to load.",
        _ => outcome.ToString()
    };

    /// <summary>
    /// The log line when the scan loaded no Dataform model although repositories were enumerated, naming the most
    /// common reason. Null when models were loaded or skipped, or when no repository was enumerated at all.
    /// </summary>
    internal static string? DescribeDataformNoModels(GoogleBigQueryDataformResult result)
    {
        var diagnostics = result.Diagnostics;
        // A skipped model still counts as a model found, so the "no model was loaded" line is
        // suppressed and DescribeDataformOutOfScope reports the skip instead.
        if (result.Rows.Count > 0 || result.OutOfScopeSkipped > 0 || diagnostics.Count(GoogleBigQueryDataformRepositoryOutcome.Models) > 0)
            return null;

        // Reasons are explained in a fixed order, so the line is deterministic.
        var causes = DataformOutcomeOrder
            .Where(o => o != GoogleBigQueryDataformRepositoryOutcome.Models
                        && o != GoogleBigQueryDataformRepositoryOutcome.StudioAsset)
            .Select(o => (outcome: o, count: diagnostics.Count(o)))
            .Where(r => r.count > 0)
            .OrderByDescending(r => r.count)
            .ToList();
        // Models and StudioAsset are excluded as causes, so a scan whose repositories are all
        // Studio assets gives no line here.
        if (causes.Count == 0)
            return null;

        var repositories = causes.Sum(r => r.count);
        var (reason, reasonCount) = causes[0];
        var studioAssets = diagnostics.Count(GoogleBigQueryDataformRepositoryOutcome.StudioAsset);
        var message =
            $"Dataform: {repositories} Dataform repositor{(repositories == 1 ? "y was" : "ies were")} read"
            + (studioAssets > 0 ? $" (besides {studioAssets} BigQuery Studio code asset(s), which never hold models)" : "")
            + $", but no model was loaded. Most common reason ({reasonCount} of {repositories}): "
            + $"{DataformOutcomeReason(reason)} For example "
            + $"{DescribeDataformRepository(diagnostics.Samples[reason])}.";

        if (causes.Count > 1)
            message += " Other reasons: " + string.Join(", ", causes.Skip(1).Select(r => $"{r.count} {DataformOutcomeShort(r.outcome)}")) + ".";

        return message;
    }

    /// <summary>
    /// When the name holds no '/', LastIndexOf returns -1 and the whole name is used. For
    /// "projects/p/locations/l/repositories/r" this gives "repository r
    /// (projects/p/locations/l/repositories/r)".
    /// </summary>
    private static string DescribeDataformRepository(string repoName) =>
        $"repository {repoName[(repoName.LastIndexOf('/') + 1)..]} ({repoName})";

    /// <summary>
    /// The log line when no Dataform repository was enumerated although the listing enumerated projects. It tells apart
    /// a listing that lost projects (a transient failure — the next scan reads what was lost, so "check your settings"
    /// would send someone to the wrong place) from a listing that found nothing in the configured locations.
    /// Null when repositories were enumerated or nothing was listed.
    /// </summary>
    internal static string? DescribeDataformNoRepositories(GoogleBigQueryDataformResult result)
    {
        // A listing that enumerated no project gives nothing to explain, so no line is built.
        if (result.Repositories > 0 || result.ProjectsListed == 0)
            return null;

        // An incomplete listing is checked before the settings advice, so a transient loss is
        // never reported as a wrong configuration.
        var incomplete = IncompleteDataformListings(result);
        if (incomplete.Count > 0)
        {
            // The unreachable locations of the failed listings are deduplicated and named; without any, the
            // failure is reported as a transient one.
            var locations = incomplete
                .SelectMany(f => f.UnreachableLocations ?? [])
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();

            // The project count is deduplicated, since one project can have several failed
            // listings, for example one per location.
            return $"Dataform: no repositories found, but the repository listing was incomplete in {incomplete.Select(f => f.Project).Distinct(StringComparer.Ordinal).Count()} project(s) "
                   + (locations.Count > 0 ? "(location(s) not reachable: " + string.Join(", ", locations) + ")" : "(a transient failure, see the warning above)")
                   + " — the repositories may be in what could not be read. The next scan reads it again; "
                   + "this is not a sign that 'Dataform locations' is wrong.";
        }

        return result.Locations.Contains("-")
            ? $"Dataform: no repositories found in {result.ProjectsListed} project(s) in any location — if Dataform is "
              + $"used, check that the service account has {DataformRoleAdvice} on the project(s) that hold the "
              + "repositories and that they are listed in 'Dataform projects'."
            : $"Dataform: no repositories found in {result.ProjectsListed} project(s) in location(s) {string.Join(", ", result.Locations)} — if Dataform is "
              + "used, check the repository location and set 'Dataform locations' (setting dataformLocations; '-' searches "
              + "every location).";
    }

    /// <summary>
    /// The retryable failures that are not tied to a repository: listings that lost repository rows.
    /// </summary>
    private static List<GoogleBigQueryDataformFailure> IncompleteDataformListings(GoogleBigQueryDataformResult result) =>
        result.Failures.Where(f => f.Repository == null && f.Retryable).ToList();

    /// <summary>
    /// Whether a Dataform read that listed nothing at all is a warning rather than plain information: true only when
    /// the administrator named projects or locations. Incomplete listings are excluded.
    /// </summary>
    internal static bool DataformNoRepositoriesIsWarning(GoogleBigQueryDataformResult result,
        GoogleBigQueryProviderSettings settings)
    {
        // An incomplete listing already has its own line from DescribeDataformNoRepositories, so
        // it is never raised to a warning here.
        if (IncompleteDataformListings(result).Count > 0)
            return false;

        // Blank or whitespace-only entries do not count as named projects or locations.
        return settings.DataformProjects.Any(p => !string.IsNullOrWhiteSpace(p))
               || settings.DataformLocations.Any(l => !string.IsNullOrWhiteSpace(l));
    }

    /// <summary>
    /// The log line when project hints were given but lineage is off, so no Dataform repository is read.
    /// </summary>
    internal static string? DescribeDataformProjectsUnused(GoogleBigQueryProviderSettings settings)
    {
        // Returns null when no non-blank project is named or lineage is on, since the hint is only
        // unused when both hold.
        if (!settings.DataformProjects.Any(p => !string.IsNullOrWhiteSpace(p)) || settings.ScanLineage)
            return null;

        return "'DataformProjects' is set but 'ScanLineage' is off, so no Dataform repositories are read. "
               + "Turn on 'ScanLineage' to load the Dataform models.";
    }

    /// <summary>
    /// The log line when Dataform models exist for the hint projects but their target dataset is outside the scan scope.
    /// </summary>
    internal static string? DescribeDataformOutOfScope(GoogleBigQueryDataformResult result)
    {
        if (result.OutOfScopeSkipped == 0)
            return null;

        return $"Dataform: {result.OutOfScopeSkipped} model(s) from the 'DataformProjects' project(s) were skipped because "
               + $"their target dataset is not in the scan scope of this data source (for example '{result.OutOfScopeSample}'), "
               + "so the model would have no parent. To load them, add the target project to 'Projects' -- if 'Projects' is "
               + "empty today, also list the project scanned now (the connection's ProjectId), or it stops being scanned -- and, "
               + "if 'Datasets' is used, add the dataset (bare name, or the project.dataset pin form).";
    }

    private void LogLineageDone(QueryRequest dependencyQuery, int count)
        => _logger.LogInformation("Data source {DataSource}: lineage finished, {MessageType}, {Count} edges",
            dependencyQuery.Identifier, dependencyQuery.MessageType, count);

    private Task LogLineageProgress(GoogleBigQueryLineageProgress p)
        => LogIngestion(SeverityEnum.Information, IngestionLog.Info(DescribeLineageProgress(p), "Google BigQuery"));

    internal static string DescribeLineageProgress(GoogleBigQueryLineageProgress p) =>
        $"Lineage: probed {p.Probed} of {p.Entities} table(s)/view(s) ({p.Probed * 100 / Math.Max(1, p.Entities)}%) "
        + $"in {(int)p.Elapsed.TotalMinutes}m{p.Elapsed.Seconds:00}s, {p.EdgesSoFar} table edge(s) so far, {p.QuotaBackoffs} quota pause(s).";
}
