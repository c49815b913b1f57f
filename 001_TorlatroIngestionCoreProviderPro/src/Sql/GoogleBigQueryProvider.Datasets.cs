using System;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Query;
using Google;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.BigQuery.V2;
using Google.Cloud.DataCatalog.Lineage.V1;
using Torlatro.Ingestion.Core.Provider.Operation;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed partial class GoogleBigQueryProvider : IProvider
{
    private async Task CreateClient()
    {
        //https://googleapis.dev/dotnet/Google.Cloud.BigQuery.V2/latest/api/Google.Cloud.BigQuery.V2.BigQueryClient.html#Google_Cloud_BigQuery_V2_BigQueryClient_CreateAsync_System_String_Google_Apis_Auth_OAuth2_GoogleCredential_System_Nullable_Google_Cloud_BigQuery_V2_ClientCreationOptions__Google_Api_Gax_ApiSettings_System_String_
        var cs = _connectionOptions.GetConnectionStringProperties();
        // A factory registered in the services makes the HTTP clients of the API and of the token requests.
        var credential = BuildCredential(cs["ServiceAccountKey"]);
        _client = await new BigQueryClientBuilder
        {
            ProjectId = DefaultProject,
            GoogleCredential = _httpClientFactory is null ? credential : credential.CreateWithHttpClientFactory(_httpClientFactory),
            HttpClientFactory = _httpClientFactory
        }.BuildAsync();
    }

    private static GoogleCredential BuildCredential(string serviceAccountJson)
    {
        var credential = CredentialFactory.FromJson<ServiceAccountCredential>(serviceAccountJson);
        return credential.ToGoogleCredential();
    }

    public string ProcessTransformation(QueryRequest query)
    {
        return Transform(query, _dataSetPrefix, _regionWithPrefix, _datasetName, _project, _projectOnce);
    }

    /// <summary>
    /// Transforms the query for one dataset (of <paramref name="scope"/>, project-qualified) with project, dataset
    /// and region resolving to that dataset's own project — the per-project analog of
    /// <see cref="ChangeDataset"/>.
    /// </summary>
    public string ProcessTransformation(QueryRequest query, string scope)
    {
        var (project, dataset) = SplitScope(scope);
        // Same as ChangeDataset but leaves the provider's current dataset fields untouched, so
        // several scopes can be transformed side by side.
        return Transform(query, scope, $"{project}.{RegionQualifierOf(scope)}", dataset, project,
            _projectFirstScope.Contains(scope));
    }

    private string Transform(QueryRequest query, string datasetPrefix, string regionWithPrefix, string datasetName,
        string project, bool projectOnce)
    {
        var inMaterializedViewsAndExternal = Settings.ScanMaterializedViewsExternal
            ? BaseOnlyFilter
            : string.Empty;
        var governance = Settings.ScanGovernance;
        var storageStats = Settings.ScanStorageStats;
        // Order matters: governance and storage column fragments are replaced first, so any scope
        // placeholders inside them are filled by the replacements that follow.
        return query.Query
            .Replace(DatasetGovernancePlaceholder, governance ? DatasetGovernanceCols : GovernanceDescLabelsNull)
            .Replace(TableGovernancePlaceholder, governance ? TableGovernanceCols : GovernanceDescLabelsNull)
            .Replace(ViewGovernancePlaceholder, governance ? ViewGovernanceCols : GovernanceDescLabelsNull)
            .Replace(ColumnGovernancePlaceholder, governance ? ColumnGovernanceCols : ColumnGovernanceNull)
            .Replace(TableStoragePlaceholder, storageStats ? TableStorageCols : TableStorageNull)
            .Replace(ConstPrefix, datasetPrefix)
            .Replace(RegionPrefix, regionWithPrefix)
            .Replace(DatasetNamePrefix, datasetName)
            .Replace(ProjectPrefix, project)
            .Replace(ProjectOncePrefix, projectOnce ? "TRUE" : "FALSE")
            .Replace(BaseOnlyPrefix, inMaterializedViewsAndExternal);
    }

    public void ChangeDataset(string scope)
    {
        (_project, _datasetName) = SplitScope(scope);
        // All five fields are set together so that ProcessTransformation(query) always uses one
        // consistent scope.
        _dataSetPrefix = scope;
        _regionWithPrefix = $"{_project}.{RegionQualifierOf(scope)}";
        _projectOnce = _projectFirstScope.Contains(scope);
    }

    private static (string Project, string Dataset) SplitScope(string scope)
    {
        // LastIndexOf splits on the final dot, so the project part may itself contain dots. For
        // "corp.p1.ds" that gives ("corp.p1", "ds"). A leading dot or no dot at all throws.
        var dot = scope.LastIndexOf('.');
        if (dot <= 0)
        {
            throw new ArgumentException(
                $"Internal error: dataset scope '{scope}' is not project-qualified. Expected 'project.dataset'.");
        }

        return (scope[..dot], scope[(dot + 1)..]);
    }

    /// <summary>
    /// The dataset's location as a qualifier: its own when several locations are scanned and it is known;
    /// the single setting's, otherwise.
    /// </summary>
    private string RegionQualifierOf(string scope)
    {
        // In single-location mode every scope uses _regionBare. A dataset with no recorded
        // location also falls back to it.
        return MultiLocation && _datasetLocations.TryGetValue(scope, out var location)
            ? GoogleBigQueryRegionSetting.Qualifier(location)
            : _regionBare;
    }

    public async Task<List<string>> GetDatasetsToBeProcessed()
    {
        IReadOnlyList<string> discovered = await ResolvedProjects();
        // With no project discovered, the job's own DefaultProject is scanned so that the
        // selection is never empty.
        var projects = discovered.Count > 0 ? discovered : [DefaultProject];
        var pins = new List<string>();
        var bareFilters = new List<string>();
        foreach (var d in Settings.Datasets.Select(d => d.Trim()).Where(d => d.Length > 0))
        {
            // An entry with a dot is a "project.dataset" pin. One without is a dataset name looked
            // up in every project.
            if (d.Contains('.'))
            {
                pins.Add(d);
            }
            else
            {
                bareFilters.Add(d);
            }
        }

        var scope = new List<string>();
        // A dataset filter is project-agnostic: which requested datasets a project has is unknowable without
        // listing it, so each project's missing datasets are collected on their own and reported only when
        // no project had any of them.
        var missingPerProject = new List<string>();
        _unreadableProjects.Clear();
        ResetLocations(bareFilters, pins);
        foreach (var project in projects)
        {
            List<string> datasets;
            try
            {
                datasets = await ListDatasets(project);
            }
            catch (GoogleApiException e) when (e.HttpStatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound &&
                          ProjectsSelector.HasPatterns &&
                          !ProjectsSelector.Literals.Contains(project, StringComparer.OrdinalIgnoreCase))
            {
                // A project found only by a pattern whose datasets cannot be read is skipped and reported
                _unreadableProjects[project] = AccessErrorReason(e);
                continue;
            }
            if (bareFilters.Count == 0 && pins.Count == 0)
            {
                scope.AddRange(datasets.Select(d => $"{project}.{d}"));
            }
            else if (bareFilters.Count > 0)
            {
                // Ordinal comparison: dataset names are case-sensitive, so "Sales" does not match
                // "sales".
                var hit = bareFilters.Intersect(datasets, StringComparer.Ordinal).Order().ToList();
                scope.AddRange(hit.Select(d => $"{project}.{d}"));
                foreach (var miss in bareFilters.Except(hit, StringComparer.Ordinal))
                {
                    missingPerProject.Add($"{project}.{miss}");
                }
            }
        }

        // Pins are checked after the project loop, grouped by project, so one listing serves all
        // pins of that project. The listing is cached per project in multi-location mode and not
        // rerun. A pin project that cannot be read is not caught here, so its error stops the
        // whole run.
        foreach (var pinGroup in pins.GroupBy(p => p[..p.LastIndexOf('.')], StringComparer.Ordinal))
        {
            var datasets = await ListDatasets(pinGroup.Key);
            var names = pinGroup.Select(p => p[(p.LastIndexOf('.') + 1)..]).ToList();
            var unknown = names.Except(datasets, StringComparer.Ordinal).ToList();
            if (unknown.Count > 0)
            {
                // A pin means "this dataset must exist here": a typo inside an otherwise existing project must
                // fail the same way a missing project does, not ship a silently shrunken config.
                throw new ArgumentException(
                    $"The following given datasets do not exist in project '{pinGroup.Key}' " +
                    $"({SearchedRegions(_regionBare)}): [{string.Join(", ", unknown)}]. " +
                    $"Datasets visible to this service account there: [{string.Join(", ", datasets)}].{RefusedIn(pinGroup.Key)}");
            }

            scope.AddRange(names.Select(d => $"{pinGroup.Key}.{d}"));
        }

        // Filtering out unreadable projects from the listable projects
        var readable = projects.Where(p => !_unreadableProjects.ContainsKey(p)).ToList();
        var scanNote = _unreadableProjects.Count > 0
            ? $" Skipped because their datasets could not be read: [{string.Join(", ", UnreadableNames())}]."
            : "";

        // This case is tested first: every selected project was unreadable, so the access advice
        // beats the "datasets missing" and "region" messages below. Those would otherwise blame
        // filters or region.
        if (scope.Count == 0 && readable.Count == 0 && _unreadableProjects.Count > 0)
        {
            throw new ArgumentException(
                $"No datasets to scan: the datasets of none of the projects selected by 'Projects' could be read: {UnreadableGroups()}. " +
                $"Grant roles/bigquery.metadataViewer there (behind VPC Service Controls, also allow the job project '{DefaultProject}' to read them).");
        }

        // Only when filters gave nothing anywhere. A bare filter missing from some projects but
        // found in one is not an error, because filters are project-agnostic.
        if (bareFilters.Count > 0 && scope.Count == 0)
        {
            throw new ArgumentException(
                $"None of the requested datasets [{string.Join(", ", bareFilters)}] exist in any scanned " +
                $"project [{string.Join(", ", readable)}] in {SearchedRegions(_regionBare)}. " +
                $"Checked: [{string.Join(", ", missingPerProject)}].{RefusedAnywhere()}{scanNote}");
        }

        if (scope.Count == 0)
        {
            throw new ArgumentException(
                $"No datasets to scan. Project(s) [{string.Join(", ", readable)}] expose no datasets in {SearchedRegions(Settings.Region)} to this service account. " +
                $"{CheckRegionAdvice()}, that ProjectId names the project OWNING the datasets " +
                "(not the service account's own project), and that the account has roles/bigquery.metadataViewer there." +
                $"{RefusedAnywhere()}{scanNote}");
        }

        // Ordinal distinct then order gives a stable scope. A dataset reached both by a bare
        // filter and by a pin appears once. The first entry per project then marks the one scope
        // where ProjectOncePrefix becomes TRUE.
        var distinct = scope.Distinct(StringComparer.Ordinal).Order().ToList();
        _projectFirstScope.Clear();
        _scannedProjects = [];
        _scannedScope = distinct.ToHashSet(StringComparer.Ordinal);
        foreach (var group in distinct.GroupBy(s => s[..s.LastIndexOf('.')], StringComparer.Ordinal))
        {
            // Relies on distinct being ordered, so First() is the ordinally smallest dataset of
            // each project. Only that scope runs the once-per-project parts of a query.
            _projectFirstScope.Add(group.First());
            _scannedProjects.Add(group.Key);
        }

        return distinct;
    }

    /// <summary>
    /// Warnings for a run that continues around projects whose datasets could not be read.
    /// </summary>
    internal IReadOnlyList<string> DescribeUnreadableProjects()
    {
        if (_unreadableProjects.Count == 0)
        {
            return [];
        }

        // Singular intro: the fix applies to the WHOLE blob, so a line per project restates the same instruction.
        return [
            $"Google BigQuery: {_unreadableProjects.Count} project(s) selected by {EntriesMatching(UnreadableNames())} " +
            $"in 'Projects' were skipped because their datasets could not " +
            $"be read: {UnreadableGroups()}. They are not scanned. To scan them, grant " +
            $"roles/bigquery.metadataViewer there (behind VPC Service Controls, also allow the job project '{DefaultProject}' " +
            $"to read them); to drop this warning, exclude them with '!regex:'. " +
            $"A project an earlier diff run scanned is not skipped: the scan stops instead, before anything is removed."
        ];
    }

    /// <summary>
    /// Scanned earlier, selected now, unreadable now — the run that must stop before the cleanup. Compared as
    /// given, without re-resolving <see cref="ProjectsSelector"/>: a literal changed in the configuration since
    /// then matches the same projects case-insensitively, though project IDs are case-sensitive.
    /// </summary>
    internal IReadOnlyList<string> ProjectsNoLongerReadable(IEnumerable<string> previousProjects)
    {
        // Case-insensitive, matching the Distinct below. A project that was scanned this run is
        // never reported, even if it sits in the unreadable map.
        var scanned = _scannedProjects.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return previousProjects
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => _unreadableProjects.ContainsKey(p) && !scanned.Contains(p))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    internal string DescribeNoLongerReadable(IReadOnlyList<string> projects)
    {
        return $"Google BigQuery: project(s) [{string.Join(", ", projects)}] were scanned by the previous run and are still " +
               $"selected by {EntriesMatching(projects)} in 'Projects', but their datasets can no longer be read " +
               $"({string.Join("; ", projects.Select(p => $"{p}: {_unreadableProjects.GetValueOrDefault(p)}"))}). " +
               $"The scan was stopped before anything was removed: this diff ingestion would delete every object scanned from them. " +
               $"Restore access (roles/bigquery.metadataViewer, VPC Service Controls), or exclude them with '!regex:' / narrow the pattern to accept the deletion.";
    }

    private List<string> UnreadableNames()
    {
        return _unreadableProjects.Keys.Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>The unreadable projects grouped by the reason they could not be read.</summary>
    private string UnreadableGroups()
    {
        // Ordered by key before grouping, so each reason lists its projects in stable ordinal
        // order. Groups appear in order of their first project.
        return string.Join("; ", _unreadableProjects
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .GroupBy(p => p.Value, StringComparer.Ordinal)
            .Select(g => $"{string.Join(", ", g.Select(p => p.Key))} ({g.Key})"));
    }

    /// <summary>The quoted 'Projects' entries that select the given projects.</summary>
    private string EntriesMatching(IEnumerable<string> projects)
    {
        return string.Join(", ", projects.SelectMany(ProjectsSelector.IncludesMatching).Distinct(StringComparer.Ordinal).Select(e => $"'{e}'"));
    }

    private static string AccessErrorReason(GoogleApiException e)
    {
        // Prefers the API error body, and falls back to the exception text when that body is
        // blank.
        var message = string.IsNullOrWhiteSpace(e.Error?.Message) ? e.Message : e.Error.Message;
        if (message.Contains("VPC Service Controls", StringComparison.OrdinalIgnoreCase))
        {
            return "VPC Service Controls: request is prohibited by the organization's policy";
        }

        // Splitting on null separators splits on any whitespace. Newlines and runs of spaces
        // collapse to single spaces. The result is then cut to 200 characters plus "…".
        var singleLine = string.Join(' ', message.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return singleLine.Length > 200 ? singleLine[..200] + "…" : singleLine;
    }

    private async Task<List<string>> GetDatasets(string project)
    {
        var results = await RunQuery(
            $"SELECT schema_name FROM `{project}.{_regionBare}`.INFORMATION_SCHEMA.SCHEMATA;");
        return results.Select(result => result["schema_name"].ToString()).Order().ToList();
    }

    // Test seams for the network calls of one project listing. Production leaves these null and
    // ListDatasetsAnyLocation falls back to ListDatasetsWithClient and the client call in LocateDataset.
    internal Func<string, CancellationToken, Task<IReadOnlyList<(string Dataset, string Location)>>>? DatasetLister { get; set; }

    internal Func<string, string, CancellationToken, Task<string?>>? DatasetLocator { get; set; }

    /// <summary>
    /// Called once per GetDatasetsToBeProcessed before any listing, so cached listings and
    /// locations from an earlier run never leak into this one. Every configured location starts at
    /// a count of 0, so empty locations still show.
    /// </summary>
    private void ResetLocations(IEnumerable<string> bareFilters, IEnumerable<string> pins)
    {
        _datasetLocations.Clear();
        _listings.Clear();
        _listedProjects.Clear();
        _refusedLocations.Clear();
        _datasetsPerLocation.Clear();
        _unlocatedDatasets.Clear();
        _unaddressableDatasets.Clear();
        _notConfirmedGone.Clear();
        _bareFilters = bareFilters.ToHashSet(StringComparer.Ordinal);
        _pins = pins.ToHashSet(StringComparer.Ordinal);
        foreach (var location in RegionSetting.Locations)
        {
            _datasetsPerLocation[location] = 0;
        }
    }

    private async Task<List<string>> ListDatasets(string project)
    {
        if (!MultiLocation)
        {
            return await GetDatasets(project);
        }

        if (!_listings.TryGetValue(project, out var listing))
        {
            // One listing per project serves EVERY caller: they share the traversal and route by
            // _datasetLocations, instead of re-walking the same project's locations
            listing = RegionSetting.Mode == GoogleBigQueryRegionMode.Auto
                ? ListDatasetsAnyLocation(project)
                : ListDatasetsInLocations(project);
            // The task itself is cached, not its result, so the bare-filter loop and the pin loop
            // await the same traversal. A faulted listing stays cached and throws again for every
            // later caller in this run.
            _listings[project] = listing;
        }

        return await listing;
    }

    /// <summary>
    /// Configured locations: one INFORMATION_SCHEMA query per location; each dataset is registered against
    /// the location that listed it.
    /// </summary>
    private async Task<List<string>> ListDatasetsInLocations(string project)
    {
        var found = new List<string>();
        var refused = new Dictionary<string, string>(StringComparer.Ordinal);
        GoogleApiException? firstRefusal = null;
        foreach (var location in RegionSetting.Locations)
        {
            BigQueryResults results;
            try
            {
                results = await RunQuery($"SELECT schema_name FROM `{project}.{GoogleBigQueryRegionSetting.Qualifier(location)}`.INFORMATION_SCHEMA.SCHEMATA;");
            }
            catch (GoogleApiException e) when (IsUnrecognizedRegion(e))
            {
                throw new ArgumentException($"Google BigQuery: 'Region' lists '{location}', which BigQuery does not recognise as a location " +
                                            $"({AccessErrorReason(e)}). Correct or remove it: the setting is '{Settings.Region}'.", e);
            }
            catch (GoogleApiException e) when (IsRefusal(e))
            {
                // Refused in this location: recorded, the other locations are still tried
                firstRefusal ??= e;
                refused[location] = AccessErrorReason(e);
                continue;
            }

            foreach (var result in results)
            {
                var dataset = result["schema_name"].ToString()!;
                // TryAdd keeps the first location that listed a dataset. If the same name shows up
                // in a later location, it is neither counted nor added to found again.
                if (!SkipUnaddressable(project, dataset) && _datasetLocations.TryAdd($"{project}.{dataset}", location))
                {
                    found.Add(dataset);
                    _datasetsPerLocation[location] = _datasetsPerLocation.GetValueOrDefault(location) + 1;
                }
            }
        }

        // Refused everywhere: the refusal is the answer, not "no datasets"
        if (firstRefusal is not null && refused.Count == RegionSetting.Locations.Count)
        {
            // Rethrows the first refusal with its original stack trace. The same
            // Forbidden/NotFound then reaches the caller's project-level filter, so a pattern-only
            // project is skipped rather than reported as empty.
            ExceptionDispatchInfo.Capture(firstRefusal).Throw();
        }

        if (refused.Count > 0)
        {
            _refusedLocations[project] = refused;
        }

        // Recorded only when the listing ran to the end
        _listedProjects.Add(project);
        return found.Order().ToList();
    }

    /// <summary>
    /// 'auto': the project's datasets from the project-level API — it returns datasets whichever location
    /// they live in — each with the location the API reports; the region query then runs against that
    /// dataset's own region (see RegionQualifierOf). A dataset whose location the API withholds is looked up
    /// on its own.
    /// </summary>
    private async Task<List<string>> ListDatasetsAnyLocation(string project)
    {
        var datasets = DatasetLister is not null
            ? await DatasetLister(project, CancellationToken.None)
            : await ListDatasetsWithClient(project, CancellationToken.None);
        var found = new List<string>();
        foreach (var (dataset, apiLocation) in datasets)
        {
            if (SkipUnaddressable(project, dataset))
            {
                continue;
            }

            var scope = $"{project}.{dataset}";
            var location = apiLocation;
            // The API may leave the location blank. datasets.get is then asked for it, and a
            // refusal marks only this dataset as unlocated.
            if (string.IsNullOrWhiteSpace(location))
            {
                try
                {
                    location = await LocateDataset(project, dataset, CancellationToken.None);
                }
                catch (GoogleApiException e) when (IsRefusal(e))
                {
                    // The dataset is recorded as unlocated; the project carries on with the datasets it can address
                    _unlocatedDatasets[scope] = AccessErrorReason(e);
                    continue;
                }

                // Null means the dataset no longer exists (NotFound), so it is dropped without
                // being recorded.
                if (location is null)
                {
                    continue;
                }
            }

            // A location that Normalize does not accept is recorded and left out of the scope
            // rather than guessed.
            var region = GoogleBigQueryRegionSetting.Normalize(location);
            if (region is null)
            {
                _unlocatedDatasets[scope] = $"unexpected location '{location}'";
            }
            else if (_datasetLocations.TryAdd(scope, region))
            {
                found.Add(dataset);
                _datasetsPerLocation[region] = _datasetsPerLocation.GetValueOrDefault(region) + 1;
            }
        }

        _listedProjects.Add(project);
        return found.Order().ToList();
    }

    /// <summary>
    /// A dataset whose name contains '.' cannot be addressed in a query: it is dropped from the listing
    /// and recorded.
    /// </summary>
    private bool SkipUnaddressable(string project, string dataset)
    {
        // A name with a dot would be split wrongly by SplitScope and cannot be written in a query
        // path, so it is kept out of the scope.
        if (!dataset.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }

        _unaddressableDatasets.Add($"{project}.{dataset}");
        return true;
    }

    /// <summary>
    /// The project's datasets with their locations, page by page through datasets.list. A page token sent
    /// twice stops the listing instead of looping.
    /// </summary>
    private async Task<IReadOnlyList<(string Dataset, string Location)>> ListDatasetsWithClient(string project, CancellationToken ct)
    {
        var client = _client ?? throw new NullReferenceException("Google BigQuery client is null");
        var request = client.Service.Datasets.List(project);
        // Up to 1000 datasets per page. Further pages follow the NextPageToken.
        request.MaxResults = 1000;
        var datasets = new List<(string Dataset, string Location)>();
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            DatasetList? response = await request.ExecuteAsync(ct);
            // A page may have no Datasets, and entries without a dataset id are skipped.
            foreach (DatasetList.DatasetsData listed in response.Datasets ?? [])
            {
                var id = listed.DatasetReference?.DatasetId;
                if (id is { Length: > 0 })
                {
                    datasets.Add((id, listed.Location));
                }
            }

            if (string.IsNullOrEmpty(response.NextPageToken))
            {
                return datasets;
            }

            // A repeated token would loop forever, so a second sighting ends the listing with an
            // error.
            if (!tokens.Add(response.NextPageToken))
            {
                throw new InvalidOperationException($"Google BigQuery: datasets.list of project '{project}' sent the same page token twice; the listing was stopped.");
            }

            request.PageToken = response.NextPageToken;
        }
    }

    /// <summary>
    /// The location of one dataset from datasets.get; null when the dataset does not exist.
    /// </summary>
    private async Task<string?> LocateDataset(string project, string dataset, CancellationToken ct)
    {
        if (DatasetLocator is not null)
        {
            return await DatasetLocator(project, dataset, ct);
        }

        var client = _client ?? throw new NullReferenceException("Google BigQuery client is null");
        try
        {
            BigQueryDataset found = await client.GetDatasetAsync(project, dataset, null, ct);
            return found.Resource.Location;
        }
        catch (GoogleApiException e) when (e.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    internal static bool IsUnrecognizedRegion(GoogleApiException e)
    {
        return e.HttpStatusCode == HttpStatusCode.BadRequest &&
               ((e.Error?.Message ?? string.Empty).Contains("Unrecognized region", StringComparison.OrdinalIgnoreCase) ||
                (e.Message ?? string.Empty).Contains("Unrecognized region", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A refused request: not transient, and answered with no status, bad request, forbidden or not found.
    /// </summary>
    private static bool IsRefusal(GoogleApiException e)
    {
        // Status 0 covers errors that carry no HTTP status. Transient errors are excluded, so they
        // propagate and are not recorded as refusals.
        return !BigQueryOperation.IsTransientApiError(e) && e.HttpStatusCode is
            0 or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
    }

    /// <summary>The searched locations, the way an error message names them: what was checked, not a generic "region".</summary>
    private string SearchedRegions(string single)
    {
        return RegionSetting.Mode switch
        {
            GoogleBigQueryRegionMode.List => $"region(s) [{string.Join(", ", RegionSetting.Locations.Select(GoogleBigQueryRegionSetting.Qualifier))}]",
            GoogleBigQueryRegionMode.Auto => "any location ('Region' is 'auto': every dataset datasets.list returns)",
            _ => $"region '{single}'"
        };
    }

    /// <summary>The settings to blame for an empty scope: the configured locations, or — with 'auto' — that the account may list the datasets at all.</summary>
    private string CheckRegionAdvice()
    {
        return RegionSetting.Mode switch
        {
            GoogleBigQueryRegionMode.List => "Check that 'Region' lists the datasets' actual locations (or set it to 'auto')",
            GoogleBigQueryRegionMode.Auto => "Check that the account may list the datasets (bigquery.datasets.get on them)",
            _ => "Check that Region matches the datasets' actual location"
        };
    }

    /// <summary>" Could not be read there: …" — empty when the project was readable everywhere it was asked.</summary>
    private string RefusedIn(string project)
    {
        if (!_refusedLocations.TryGetValue(project, out var refused))
        {
            return "";
        }

        return " Could not be read there: " +
               string.Join("; ", refused.Select(r => $"{GoogleBigQueryRegionSetting.Qualifier(r.Key)} ({r.Value})")) + ".";
    }

    /// <summary>" Could not be read: …" over every project with a refused location; empty when there is none.</summary>
    private string RefusedAnywhere()
    {
        if (_refusedLocations.Count == 0)
        {
            return "";
        }

        return " Could not be read: " + string.Join("; ", _refusedLocations
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => $"{p.Key} in " + string.Join(", ", p.Value.Select(r => $"{GoogleBigQueryRegionSetting.Qualifier(r.Key)} ({r.Value})")))) + ".";
    }

    /// <summary>The locations of the datasets this run scans, in ordinal order.</summary>
    private IReadOnlyList<string> LocationsInUse()
    {
        return _datasetLocations
            .Where(d => _scannedScope.Contains(d.Key))
            .Select(d => d.Value)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The start-of-run lines of a multi-location scan: the datasets listed per location, and the datasets left
    /// out because their names cannot be addressed in a query.
    /// </summary>
    internal IReadOnlyList<string> DescribeRegions()
    {
        if (!MultiLocation)
        {
            return [];
        }

        var notes = new List<string>
        {
            $"Google BigQuery: 'Region' is '{Settings.Region}'; datasets listed per location: " +
            (_datasetsPerLocation.Count == 0
                ? "none"
                : string.Join(", ", _datasetsPerLocation.OrderBy(l => l.Key, StringComparer.Ordinal).Select(l => $"{l.Key} {l.Value}"))) + "."
        };
        if (_unaddressableDatasets.Count > 0)
        {
            notes.Add($"Google BigQuery: {_unaddressableDatasets.Count} dataset(s) were left out because their name contains '.', " +
                      $"which cannot be addressed in a query: [{string.Join(", ", _unaddressableDatasets)}].");
        }

        return notes;
    }

    /// <summary>
    /// Warnings for the locations a project refused and the datasets whose location could not be read; they are
    /// not scanned.
    /// </summary>
    internal IReadOnlyList<string> DescribeUnreadableRegions()
    {
        var warnings = new List<string>();
        foreach (var (project, refused) in _refusedLocations.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            warnings.Add($"Google BigQuery: project '{project}' could not be read in " +
                         string.Join("; ", refused.Select(r => $"{GoogleBigQueryRegionSetting.Qualifier(r.Key)} ({r.Value})")) +
                         ". Its datasets there are not scanned. Grant roles/bigquery.metadataViewer there, or remove the location from 'Region'.");
        }

        if (_unlocatedDatasets.Count > 0)
        {
            warnings.Add($"Google BigQuery: the location of {_unlocatedDatasets.Count} dataset(s) could not be read, so they are not scanned: " +
                         string.Join("; ", _unlocatedDatasets.OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => $"{d.Key} ({d.Value})")) + ".");
        }

        return warnings;
    }

    /// <summary>
    /// The datasets projects.list-side listing found in <paramref name="project"/>, every location together;
    /// null when the project was not listed that way (a single-location scan counts in SQL).
    /// </summary>
    internal int? ListedDatasetCount(string project)
    {
        if (!_listedProjects.Contains(project))
        {
            return null;
        }

        return _datasetLocations.Keys.Count(scope => SplitScope(scope).Project == project);
    }

    /// <summary>
    /// The datasets of <paramref name="previousSources"/> that this run still selects but did not list, and that
    /// datasets.get does not confirm gone: each is kept with the reason.
    /// </summary>
    internal async Task<IReadOnlyList<string>> DatasetsNotConfirmedGone(IEnumerable<string> previousSources, CancellationToken ct)
    {
        _notConfirmedGone.Clear();
        var scannedProjects = _scannedProjects.ToHashSet(StringComparer.Ordinal);
        foreach (var source in previousSources)
        {
            var dot = source.LastIndexOf('.');
            if (dot <= 0 || _scannedScope.Contains(source))
            {
                continue;
            }

            var (project, dataset) = SplitScope(source);
            // Only a dataset the settings still select can be missing; one dropped from 'Datasets' or
            // from the projects is meant to go.
            var selected = _bareFilters.Count == 0 && _pins.Count == 0 || _bareFilters.Contains(dataset) || _pins.Contains(source);
            if (!scannedProjects.Contains(project) || !selected)
            {
                continue;
            }

            try
            {
                var location = await LocateDataset(project, dataset, ct);
                if (location is null)
                {
                    continue;
                }

                _notConfirmedGone[source] = _unlocatedDatasets.GetValueOrDefault(source)
                    ?? (MultiLocation && GoogleBigQueryRegionSetting.Normalize(location) is { } region && RegionSetting.Mode == GoogleBigQueryRegionMode.List && !RegionSetting.Locations.Contains(region)
                        ? $"it is in location '{location}', which 'Region' does not list"
                        : $"it still exists (location '{location}') but was not listed");
            }
            catch (GoogleApiException e) when (IsRefusal(e))
            {
                _notConfirmedGone[source] = AccessErrorReason(e);
            }
        }

        return _notConfirmedGone.Keys.Order(StringComparer.Ordinal).ToList();
    }

    internal string DescribeNotConfirmedGone(IReadOnlyList<string> datasets)
    {
        return $"Google BigQuery: dataset(s) [{string.Join(", ", datasets)}] were scanned by the previous run and are still selected, " +
               $"but this scan did not list them ({string.Join("; ", datasets.Select(d => $"{d}: {_notConfirmedGone.GetValueOrDefault(d)}"))}). " +
               "The scan was stopped before anything was removed: this diff ingestion would delete every object scanned from them. " +
               "Restore access, list their location in 'Region' (or set it to 'auto'), or remove them from 'Datasets' to accept the deletion.";
    }
}
