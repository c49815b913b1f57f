/*
 * Collects lineage for the collected BigQuery objects from two sources and turns both into
 * parent/child object-key rows. GetLineageEdges builds a gRPC lineage client and passes it to
 * CollectLineageEdges. That method probes every entity in parallel under a shared circuit breaker
 * and quota gate, then tallies the probes one by one, resolves each link's ends to object keys and
 * adds each new pair once. When column keys are wanted, it also runs a column pass per project and
 * location. GetDataformActions gets a bearer token, lists repositories for each project and
 * location, picks one compilation result per repository and turns its actions into fixed-width
 * model rows; DataformDependencyEdges later turns those rows into table edges.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.DataCatalog.Lineage.V1;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed partial class GoogleBigQueryProvider : IProvider
{
    /// <summary>
    /// The lineage edges of the collected objects, read from the Data Lineage API with the connection's service
    /// account key.
    /// </summary>
    internal async Task<GoogleBigQueryLineageResult> GetLineageEdges(
        IReadOnlyDictionary<string, string> fqnToObjectKey,
        IReadOnlySet<string> columnObjectKeys,
        Func<GoogleBigQueryLineageProgress, Task>? progress = null,
        CancellationToken ct = default)
    {
        // The key comes from the connection string's ServiceAccountKey property and is scoped to
        // cloud-platform before any call is made with it.
        var credential = BuildCredential(_connectionOptions.GetConnectionStringProperties()["ServiceAccountKey"]!)
            .CreateScoped("https://www.googleapis.com/auth/cloud-platform");
        // When an HTTP client factory is set, both the credential and the builder get it, so token
        // requests and lineage calls go through the same factory.
        var client = await new LineageClientBuilder
        {
            Endpoint = LineageEndpoint.ToString(),
            GoogleCredential = _httpClientFactory is null ? credential : credential.CreateWithHttpClientFactory(_httpClientFactory),
            HttpClientFactory = _httpClientFactory
        }.BuildAsync(ct);
        // The client is wrapped behind IBigQueryLineageApi so CollectLineageEdges works on the
        // interface; the concurrency and breaker threshold come from provider constants.
        return await CollectLineageEdges(new GrpcBigQueryLineageApi(client, LineageCallSettings), fqnToObjectKey, columnObjectKeys,
            LineageMaxConcurrency, LineageBreakerThreshold, ct, progress: progress);
    }

    /// <summary>
    /// The keys of fqnToObjectKey are fully-qualified name bodies without the `bigquery:` prefix,
    /// which TryResolveFqn strips before looking them up. An empty columnObjectKeys skips the
    /// column pass. The probe phase runs in parallel, and the tally that follows runs in sequence
    /// once every probe has finished.
    /// </summary>
    internal async Task<GoogleBigQueryLineageResult> CollectLineageEdges(
        IBigQueryLineageApi api,
        IReadOnlyDictionary<string, string> fqnToObjectKey,
        IReadOnlySet<string> columnObjectKeys,
        int maxConcurrency,
        int breakerThreshold,
        CancellationToken ct = default,
        LineageQuotaGate? quota = null,
        Func<GoogleBigQueryLineageProgress, Task>? progress = null,
        TimeSpan? progressInterval = null)
    {
        // Without a caller's gate, a fresh one is built from the provider's limits; its Backoffs
        // count ends up in the result.
        quota ??= new LineageQuotaGate(LineageQuotaInitialDelay, LineageQuotaMaxDelay, LineageQuotaMaxAttempts);

        // The key order fixed here is what pairs probes[i] with entities[i] later on.
        var entities = fqnToObjectKey.Keys.ToList();
        // One slot per entity, so parallel workers write distinct slots and need no lock.
        var probes = new EntityProbe[entities.Count];
        // The elapsed time in the result covers both the probe and column passes.
        var stopwatch = Stopwatch.StartNew();
        var reporter = new LineageProgressReporter(
            entities.Count, fqnToObjectKey, quota, stopwatch,
            progress, progressInterval ?? LineageProgressInterval);

        // The breaker is shared with the column pass, so a project opened while probing is skipped
        // at the column step; it is disposed when the method returns.
        using var breaker = new LineageCircuitBreaker(breakerThreshold, ct);
        // Math.Max turns a zero or negative maxConcurrency into one probe at a time.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, entities.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxConcurrency), CancellationToken = ct },
            async (index, _) =>
            {
                // The probe is stored before it is reported, and the reporter can be called from
                // several workers at once.
                probes[index] = await ProbeEntityAsync(api, entities[index], breaker, quota, ct);
                await reporter.Probed(probes[index].Links);
            });

        // Shared with the column pass, so a parent/child key pair yields one row even when both
        // passes find it.
        var seen = new HashSet<(string Parent, string Child)>();
        var rows = new List<object[]>();
        // These tallies are touched only by the sequential loop below, so they need no
        // synchronization.
        var skippedEntities = 0;
        var notProbedEntities = 0;
        var skipStatusCounts = new Dictionary<StatusCode, int>();
        var transportFailedEntities = 0;
        var transportStatusCounts = new Dictionary<StatusCode, int>();
        string? sampleError = null;
        var unconfirmedTables = new HashSet<string>(StringComparer.Ordinal);
        var unconfirmedColumnProjects = new HashSet<string>(StringComparer.Ordinal);
        // Link names grouped by the probe's project and location, which the column pass searches;
        // an entry is made for every probe, even one without links.
        var links = new Dictionary<(string Project, string Location), HashSet<string>>();

        // Every scanned project gets a line even when none of the probed entities belongs to it.
        var breakdown = new LineageBreakdown(
            entities.Select(ProjectFromFqnBody).OfType<string>().Concat(_scannedProjects));

        for (var i = 0; i < probes.Length; i++)
        {
            var probe = probes[i];
            if (!links.TryGetValue((probe.Project, probe.Location), out var namesInLocation))
                links[(probe.Project, probe.Location)] = namesInLocation = new HashSet<string>(StringComparer.Ordinal);
            // Every probe counts as a table of its project, whatever its outcome.
            var project = breakdown.For(probe.Project);
            project.Tables++;

            // A failed probe counts as skipped, once under its status code, and only the first
            // failure detail is kept as the sample error.
            if (probe.FailureStatus is { } failure)
            {
                skippedEntities++;
                project.FailedTables++;
                skipStatusCounts[failure] = skipStatusCounts.GetValueOrDefault(failure) + 1;
                sampleError ??= probe.FailureDetail;
                // Transport failures are also tallied on their own, with their status codes.
                if (probe.FailureIsTransport)
                {
                    transportFailedEntities++;
                    transportStatusCounts[failure] = transportStatusCounts.GetValueOrDefault(failure) + 1;
                }
                // A transient status marks the table unconfirmed under its key without the type
                // suffix, which feeds the result's scope.
                if (GoogleBigQueryLineageScope.IsTransient(failure))
                    unconfirmedTables.Add(KeyWithoutSuffix(fqnToObjectKey[entities[i]]));
            }
            else if (!probe.Complete)
            {
                // A probe that neither failed nor completed counts as not probed and still as a
                // failed table of its project.
                notProbedEntities++;
                project.FailedTables++;
            }

            // The links of a failed or incomplete probe are still used.
            foreach (var link in probe.Links)
            {
                // Names feed the column pass even for self-links, which are skipped just below.
                if (!string.IsNullOrEmpty(link.Name)) namesInLocation.Add(link.Name);
                var source = link.Source.FullyQualifiedName;
                var target = link.Target.FullyQualifiedName;
                // A link from a name to itself gives no edge and is not counted in the breakdown.
                if (source == target) continue;

                // Every other link is recorded; it is then recorded as orphaned when either end is
                // not a collected object, and as kept when both are.
                breakdown.Link(project, source, target);
                var sourceResolved = TryResolveFqn(fqnToObjectKey, source, out var parentKey);
                var targetResolved = TryResolveFqn(fqnToObjectKey, target, out var childKey);
                if (!sourceResolved || !targetResolved)
                {
                    breakdown.Orphan(project, source, sourceResolved, target, targetResolved);
                    continue;
                }
                breakdown.Kept(source, target);
                // Deduplication is on resolved keys, so two links whose names map to the same keys
                // add one row.
                if (!seen.Add((parentKey!, childKey!))) continue;

                // Each row is a two-element array: parent key, then child key.
                rows.Add([parentKey!, childKey!]);
            }
        }

        var columnPassFailures = 0;
        StatusCode? columnPassLastStatus = null;
        // The column pass runs only when column object keys were asked for.
        if (columnObjectKeys.Count > 0)
        {
            foreach (var ((project, location), names) in links)
            {
                // A location with no link names, or a project whose breaker is open, is not
                // searched.
                if (names.Count == 0 || breaker.IsOpen(project)) continue;
                // The search adds its column edges to the same seen set and rows list, and returns
                // its failure count, last status, first error, whether it stopped early, and its
                // transport failures.
                var (failures, lastStatus, projectError, incomplete, colTransport) =
                    await SearchLinkProcessesAsync(api, fqnToObjectKey, columnObjectKeys, seen, rows, project, location, names, breaker, quota, ct);
                columnPassFailures += failures;
                transportFailedEntities += colTransport;
                // Only the last status per project is known, so all of that project's transport
                // failures are counted under it; for example, 3 failures with last status
                // Unavailable add 3 to Unavailable.
                if (lastStatus is { } lastStatusValue && colTransport > 0)
                    transportStatusCounts[lastStatusValue] = transportStatusCounts.GetValueOrDefault(lastStatusValue) + colTransport;
                // The latest non-null status across projects is the one kept.
                columnPassLastStatus = lastStatus ?? columnPassLastStatus;
                sampleError ??= projectError;
                // A project whose search stopped early is marked unconfirmed for column lineage.
                if (incomplete) unconfirmedColumnProjects.Add(project);
            }
        }

        var globalStatus = breaker.GlobalOpenStatus;
        // A globally opened breaker with a transient status makes the whole scope unconfirmed;
        // otherwise only the tables and column projects gathered above are.
        var scope = globalStatus is not null && GoogleBigQueryLineageScope.IsTransient(globalStatus.Value)
            ? GoogleBigQueryLineageScope.Everything
            : new GoogleBigQueryLineageScope(false, unconfirmedTables, unconfirmedColumnProjects);

        return new GoogleBigQueryLineageResult(
            rows, entities.Count, skippedEntities, notProbedEntities, skipStatusCounts, globalStatus,
            breaker.OpenProjects, columnPassFailures, columnPassLastStatus, stopwatch.Elapsed, quota.Backoffs,
            sampleError, breaker.OpenedAfterSuccess, scope)
        {
            ProjectSummaries = breakdown.Summaries(),
            ForeignProjects = breakdown.ForeignProjects(),
            TableEdges = breakdown.TableEdges,
            TableLinks = breakdown.TableLinks,
            DroppedLinks = breakdown.DroppedLinks,
            TransportFailedEntities = transportFailedEntities,
            TransportFailedStatusCounts = transportStatusCounts,
        };
    }

    // The object key without its `|#|` type suffix; a key without one is returned as it is.
    internal static string KeyWithoutSuffix(string objectKey)
    {
        // Only the last `|#|` is cut: "a|#|t" gives "a", and "a|#|b|#|c" gives "a|#|b".
        var separator = objectKey.LastIndexOf("|#|", StringComparison.Ordinal);
        return separator < 0 ? objectKey : objectKey[..separator];
    }

    internal static bool IsClientSideFailure(RpcException exception) =>
        LineageRpcFailure.IsClientSide(exception);

    /// <summary>
    /// Status code plus the scrubbed detail; a message longer than SampleErrorMaxLength is cut to
    /// that length and "..." is appended.
    /// </summary>
    private static string Describe(RpcException exception) =>
        $"{exception.StatusCode}: {UriUserInfo.Scrub(exception.Status.Detail)}" is var message && message.Length > SampleErrorMaxLength
            ? message[..SampleErrorMaxLength] + "..."
            : message;

    /// <summary>
    /// For example, project "p" and location "us" give "projects/p/locations/us".
    /// </summary>
    private static string LineageParent(string project, string location) =>
        $"projects/{project}/locations/{location}";

    /// <summary>
    /// The lineage location of the fully-qualified name's dataset.
    ///
    /// <para>
    /// A single-region scan answers with `Region`. Otherwise the dataset's own location from
    /// `_datasetLocations`, else the first location in use, else the first configured one,
    /// and `Region` when there is none.
    /// </para>
    /// </summary>
    internal string LineageLocationOf(string fqnBody)
    {
        if (!MultiLocation) return Settings.Region;
        // The dataset is everything before the last dot: "proj.ds.tbl" gives "proj.ds"; with no
        // dot, or a dot only at the start, the whole body is used.
        var separator = fqnBody.LastIndexOf('.');
        var dataset = separator > 0 ? fqnBody[..separator] : fqnBody;
        var location = _datasetLocations.GetValueOrDefault(dataset);
        // A known dataset location is mapped through LineageLocation rather than used as it is.
        if (location is not null) return GoogleBigQueryRegionSetting.LineageLocation(location);
        var used = LocationsInUse();
        // Locations in use come before configured ones, and the first of each list is taken.
        var open = used.FirstOrDefault() ?? RegionSetting.Locations.FirstOrDefault();
        return open is null ? Settings.Region : GoogleBigQueryRegionSetting.LineageLocation(open);
    }

    private static string? ProjectFromFqnBody(string fqnBody)
    {
        // The last two parts are dropped, so a project id with dots survives: "a.b.ds.t" gives
        // "a.b", and "ds.t" gives null.
        var parts = fqnBody.Split('.');
        return parts.Length < 3 ? null : string.Join('.', parts[..^2]);
    }

    /// <summary>
    /// Lists the runs of one process and reads each run's lineage events. Every source field by
    /// target field pair is resolved to column keys, and new pairs are added to the shared seen set
    /// and rows. The search ends after the first run that holds any field pair, so later runs are
    /// read only while earlier ones have none.
    /// </summary>
    private static async Task AddProcessColumnEdges(
        IBigQueryLineageApi api,
        string process,
        IReadOnlyDictionary<string, string> fqnToObjectKey,
        IReadOnlySet<string> columnObjectKeys,
        HashSet<(string Parent, string Child)> seen,
        List<object[]> rows,
        CancellationToken ct)
    {
        // Both enumerators are disposed through await using, and the token is passed to the call
        // and to the enumerator alike.
        await using var runEnumerator = api.ListRunsAsync(new ListRunsRequest { Parent = process }, ct).GetAsyncEnumerator(ct);
        while (await runEnumerator.MoveNextAsync())
        {
            var run = runEnumerator.Current;
            var any = false;
            await using var eventEnumerator = api.ListLineageEventsAsync(new ListLineageEventsRequest { Parent = run.Name }, ct)
                .GetAsyncEnumerator(ct);
            while (await eventEnumerator.MoveNextAsync())
            {
                foreach (var link in eventEnumerator.Current.Links)
                    foreach (var sourceField in link.Source.Field)
                        foreach (var targetField in link.Target.Field)
                        {
                            // Set before resolution, so a run whose field pairs all fail to
                            // resolve still ends the search.
                            any = true;
                            // The child is resolved only when the parent resolves, and a pair
                            // whose two ends give the same key is dropped.
                            if (!TryResolveColumn(fqnToObjectKey, columnObjectKeys, link.Source.FullyQualifiedName, sourceField, out var columnParent)
                                || !TryResolveColumn(fqnToObjectKey, columnObjectKeys, link.Target.FullyQualifiedName, targetField, out var columnChild)
                                || columnParent == columnChild)
                                continue;
                            if (seen.Add((columnParent!, columnChild!)))
                                rows.Add([columnParent!, columnChild!]);
                        }
            }
            if (any) return;
        }
    }

    /// <summary>
    /// Resolves a `bigquery:` fully-qualified name to the object key collected for it.
    /// Any other prefix does not resolve.
    /// </summary>
    private static bool TryResolveFqn(IReadOnlyDictionary<string, string> fqnToObjectKey, string fqn, out string? objectKey)
    {
        objectKey = null;
        // Names without the `bigquery:` prefix never resolve, so the out value stays null.
        if (!fqn.StartsWith(LineageFqnPrefix, StringComparison.Ordinal)) return false;
        return fqnToObjectKey.TryGetValue(fqn[LineageFqnPrefix.Length..], out objectKey);
    }

    /// <summary>
    /// The object key of a column of the fully-qualified name's table: the table's key without
    /// its `|#|` suffix, the field, and a `|#|vc` suffix where the table's suffix is `v`, else
    /// `|#|tc`. It resolves only when that key is in the collected column set.
    /// </summary>
    private static bool TryResolveColumn(
        IReadOnlyDictionary<string, string> fqnToObjectKey,
        IReadOnlySet<string> columnObjectKeys,
        string fqn, string field,
        out string? columnKey)
    {
        columnKey = null;
        if (!fqn.StartsWith(LineageFqnPrefix, StringComparison.Ordinal)) return false;
        // The lookup uses the text after the prefix, matching the form of the map's keys.
        if (!fqnToObjectKey.TryGetValue(fqn[LineageFqnPrefix.Length..], out var tableKey)) return false;
        var separator = tableKey.LastIndexOf("|#|", StringComparison.Ordinal);
        // A table key without a `|#|` suffix gives no column key.
        if (separator < 0) return false;
        var suffix = tableKey[(separator + 3)..];
        var typedSuffix = suffix == "v" ? "vc" : "tc";
        // For example, table key "K|#|v" and field "f" give "K", the separator, "f|#|vc"; any
        // other suffix, such as "t", gives "|#|tc".
        var candidate = $"{tableKey[..separator]}{ObjectKeySeparator}{field}|#|{typedSuffix}";
        // A candidate outside the collected column set does not resolve, so edges reach only
        // collected columns.
        if (!columnObjectKeys.Contains(candidate)) return false;
        columnKey = candidate;
        return true;
    }

    /// <summary>
    /// Replaces the Dataform REST read, for tests. Takes the cancellation token the
    /// way the real read does, so cancellation has one path whether or not a test
    /// stands in.
    /// </summary>
    internal Func<CancellationToken, Task<GoogleBigQueryDataformResult>>? DataformReader { get; set; }

    /// <summary>
    /// The Dataform actions of the configured projects, read through the Dataform REST API
    /// with an access token of the connection's service account key.
    /// </summary>
    public async Task<GoogleBigQueryDataformResult> GetDataformActions(CancellationToken ct = default)
    {
        // A set reader replaces the credential, token and HTTP steps entirely.
        if (DataformReader is not null) return await DataformReader(ct);

        var credential = BuildCredential(_connectionOptions.GetConnectionStringProperties()["ServiceAccountKey"]!);
        // The token is fetched once and used for every request of this read; the cast exposes
        // GetAccessTokenForRequestAsync, called with no auth URI.
        var accessToken = await ((ITokenAccess)credential.CreateScoped("https://www.googleapis.com/auth/cloud-platform"))
            .GetAccessTokenForRequestAsync(null, ct);

        // The client is disposed after the read, and the bearer header goes on every request it
        // sends.
        using var http = CreateDataformClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return await CollectConfiguredDataformActions(http, ct);
    }

    internal async Task<GoogleBigQueryDataformResult> CollectConfiguredDataformActions(HttpClient http, CancellationToken ct = default)
    {
        // The project list is built once and used both for the read and to work out which projects
        // are Dataform-only.
        var projects = DataformProjects();
        return await CollectDataformActions(http, projects, DataformOnlyScope(projects), ct);
    }

    /// <summary>
    /// Where Dataform repositories are listed.
    ///
    /// <para>
    /// A single-region scan falls back to `Region`; otherwise to the locations in use, or the
    /// configured region locations where none is in use.
    /// </para>
    /// </summary>
    internal IReadOnlyList<string> DataformLocations() =>
        !MultiLocation
            ? DataformLocations(Settings.DataformLocations, Settings.Region)
            : DataformLocations(Settings.DataformLocations, LocationsInUse() is { Count: > 0 } used ? used : RegionSetting.Locations);

    /// <summary>
    /// The configured Dataform locations, trimmed, lower-cased, without blanks and duplicates
    /// and in ordinal order; <c>-</c> alone where any of them is <c>-</c>, and
    /// <paramref name="region"/> where none is configured.
    /// </summary>
    internal static IReadOnlyList<string> DataformLocations(IEnumerable<string> configured, string? region)
    {
        // For example, [" US ", "eu", "us"] gives ["eu", "us"], and ["us", "-"] gives ["-"].
        var ids = ConfiguredDataformLocations(configured);
        if (ids.Contains("-")) return ["-"];
        // With nothing configured, the scan region alone is used.
        return ids.Count > 0 ? ids : [region];
    }

    internal static IReadOnlyList<string> DataformLocations(IEnumerable<string> configured, IReadOnlyList<string> inUse)
    {
        // Configured locations win here just as in the single-region overload; the locations in
        // use are consulted only when none is configured.
        var ids = ConfiguredDataformLocations(configured);
        if (ids.Contains("-")) return ["-"];
        if (ids.Count != 0) return ids;
        // The locations in use, unless none is or one of them is a multi-region.
        if (inUse.Count is not 0 && !inUse.Any(GoogleBigQueryRegionSetting.IsMultiRegion))
            return [.. inUse.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
        // No location in use, or a multi-region among them, falls back to "-".
        return ["-"];
    }

    /// <summary>
    /// Blank entries are dropped after trimming, so "  " adds nothing.
    /// </summary>
    private static List<string> ConfiguredDataformLocations(IEnumerable<string> configured) =>
        [.. configured
            .Select(l => l.Trim().ToLowerInvariant())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];

    /// <summary>
    /// The default project is passed as a function, so it is read only when no project was scanned.
    /// </summary>
    internal IReadOnlyList<string> DataformProjects() =>
        DataformProjects(ExplicitProjectId(), _scannedProjects, () => DefaultProject, ConfiguredDataformProjects());

    /// <summary>
    /// Resolved Dataform projects take the place of the selector's literals when present.
    /// </summary>
    private List<string> ConfiguredDataformProjects() =>
        [.. _resolvedDataformProjects ?? DataformSelector.Literals];

    /// <summary>
    /// Every project the Dataform read asks, in order: an explicit <c>ProjectId</c> first, then the
    /// scanned data projects (or <paramref name="defaultProject"/> where none was scanned), then
    /// <paramref name="dataformProjects"/>. Duplicates go the first one's way; a blank or missing
    /// <paramref name="explicitProjectId"/> adds nothing.
    /// </summary>
    internal static IReadOnlyList<string> DataformProjects(
        string? explicitProjectId,
        IReadOnlyList<string> scannedProjects,
        Func<string?> defaultProject,
        IReadOnlyList<string>? dataformProjects = null)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only the explicit id is trimmed; scanned and Dataform projects are compared as they are.
        if (!string.IsNullOrWhiteSpace(explicitProjectId) && seen.Add(explicitProjectId.Trim()))
            ids.Add(explicitProjectId.Trim());
        var projects = scannedProjects.Count is 0 ? [defaultProject()] : scannedProjects;
        // For example, explicit " p1 ", scanned [p1, p2] and Dataform [p3, p2] give [p1, p2, p3].
        foreach (var project in projects) if (seen.Add(project)) ids.Add(project);
        foreach (var project in dataformProjects ?? [])
            if (seen.Add(project)) ids.Add(project);
        return ids;
    }

    /// <summary>
    /// The projects the Dataform read asks beyond the explicit and scanned data projects, with
    /// the scanned scope; null when there are none.
    /// </summary>
    private GoogleBigQueryDataformScope? DataformOnlyScope(IReadOnlyList<string> projects)
    {
        // The same list without Dataform projects is subtracted; for example, [p1, p2, p3] minus
        // [p1, p2] leaves {p3}.
        var dataformOnly = projects.Except(DataformProjects(ExplicitProjectId(), _scannedProjects, () => DefaultProject)).ToHashSet(StringComparer.Ordinal);
        return dataformOnly.Count is 0 ? null : new GoogleBigQueryDataformScope(dataformOnly, _scannedScope);
    }

    /// <summary>
    /// Without a scope, no model is filtered out.
    /// </summary>
    internal async Task<GoogleBigQueryDataformResult> CollectDataformActions(
        HttpClient http,
        IReadOnlyList<string> projects,
        CancellationToken ct = default) =>
        await CollectDataformActions(http, projects, null, ct);

    /// <summary>
    /// The location path segment of a Dataform repository's full resource name
    /// (`projects/{project}/locations/{location}/repositories/{name}`),
    /// or "?" when the name does not have that shape.
    /// </summary>
    internal static string LocationOfRepository(string repositoryName)
    {
        // "projects/p/locations/us/repositories/r" gives "us"; "a/b" gives "?". Only the third
        // segment is checked, not the first.
        var parts = repositoryName.Split('/');
        return parts.Length is >= 4 && parts[2] == "locations" && parts[3].Length > 0 ? parts[3] : "?";
    }

    /// <summary>
    /// Uses the dataset key in row[1], so "p", the separator, "ds|#|s" becomes "p.ds".
    /// </summary>
    private static string TargetDatasetOf(object[] row) =>
        KeyWithoutSuffix((string)row[1]).Replace(ObjectKeySeparator, ".", StringComparison.Ordinal);

    /// <summary>
    /// Uses the model key in row[0], giving the dotted "db.schema.name" form.
    /// </summary>
    private static string TargetOf(object[] row) =>
        KeyWithoutSuffix((string)row[0]).Replace(ObjectKeySeparator, ".", StringComparison.Ordinal);


    /// <summary>
    /// Reads every location of one project. A Dataform HTTP or JSON failure for one location is
    /// recorded and the next location is tried. An HttpRequestException is not caught here and
    /// reaches the caller's unreachable count.
    /// </summary>
    private async Task<List<object[]>> GetDataformActionsForProject(
        HttpClient http,
        string projectId,
        IReadOnlyList<string> locations,
        DataformListing listing,
        List<GoogleBigQueryDataformFailure> failures,
        List<string> warnings,
        CancellationToken ct)
    {
        var rows = new List<object[]>();
        foreach (var location in locations)
        {
            List<JObject> jsonList;
            try
            {
                jsonList = await ListRepositories(http, projectId, location, failures, ct);
            }
            catch (DataformHttpException exception)
            {
                // Listing failures carry no repository name, since they fail before any repository
                // is known.
                failures.Add(exception.ToFailure(projectId, null));
                continue;
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                failures.Add(new GoogleBigQueryDataformFailure(projectId, exception.Message, false, null, true));
                continue;
            }
            // The project counts as listed only after a location's listing succeeded.
            listing.ProjectsListed.Add(projectId);
            rows.AddRange(await GetRepositoriesActions(http, projectId, jsonList, listing, failures, warnings, ct));
        }
        return rows;
    }

    /// <summary>
    /// The Dataform models of <paramref name="projects"/> in <see cref="DataformLocations()"/>. After
    /// <see cref="DataformUnreachableThreshold"/> projects in a row failed before the API answered, the endpoint
    /// counts as unreachable and the remaining projects are not tried. With a <paramref name="scope"/>, a model of a
    /// Dataform-only project whose target dataset is not scanned is skipped.
    /// </summary>
    internal async Task<GoogleBigQueryDataformResult> CollectDataformActions(
        HttpClient http,
        IReadOnlyList<string> projects,
        GoogleBigQueryDataformScope? scope,
        CancellationToken ct = default)
    {
        // The locations are worked out once and used for every project.
        var locations = DataformLocations();
        var listing = new DataformListing();
        var failures = new List<GoogleBigQueryDataformFailure>();
        var warnings = new List<string>();
        var notTried = new List<string>();
        var rows = new List<object[]>();
        // Counts consecutive unreachable projects and resets on any project that finishes; with a
        // threshold of 3, three such failures in a row put every later project into notTried.
        var unreachableInARow = 0;
        foreach (var project in projects)
        {
            if (unreachableInARow >= DataformUnreachableThreshold)
            {
                notTried.Add(project);
                continue;
            }

            try
            {
                rows.AddRange(await GetDataformActionsForProject(http, project, locations, listing, failures, warnings, ct));
                unreachableInARow = 0;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Reached only for an HttpRequestException or TaskCanceledException while ct is
                // not cancelled, so a cancellation by the caller propagates; the message goes
                // through UriUserInfo.Scrub before it is stored.
                failures.Add(new GoogleBigQueryDataformFailure(project, UriUserInfo.Scrub(exception.Message), true));
                unreachableInARow++;
            }
        }

        var outOfScope = 0;
        string? outOfScopeSample = null;
        if (scope is not null)
        {
            // A row is dropped only when its repository project is Dataform-only and its target
            // dataset was not scanned; the first dropped target is kept as the sample. ToList runs
            // the filter now, so outOfScope is final before the result reads it.
            rows = rows.Where(row =>
            {
                if (!scope.Projects.Contains((string)row[DataformRepositoryProjectColumn]) || scope.ScannedDatasets.Contains(TargetDatasetOf(row)))
                    return true;
                outOfScope++;
                outOfScopeSample ??= TargetOf(row);
                return false;
            }).ToList();
        }

        // The last flag is true exactly when some project was not tried.
        return new GoogleBigQueryDataformResult(rows, failures, notTried, notTried.Count > 0, warnings)
        {
            OutOfScopeSkipped = outOfScope,
            OutOfScopeSample = outOfScopeSample,
            Locations = locations,
            ProjectsQueried = projects.Count - notTried.Count,
            ProjectsListed = listing.ProjectsListed.Count,
            RepositoriesByLocation = listing.RepositoriesByLocation(),
            ProjectsWithRepositories = listing.ProjectsWithRepositories(),
            Diagnostics = listing.Diagnostics
        };
    }

    /// <summary>
    /// The repositories of one project in one location. Locations the API reports unreachable are recorded as a
    /// failure of the project.
    /// </summary>
    private async Task<List<JObject>> ListRepositories(
        HttpClient http, string projectId, string location, List<GoogleBigQueryDataformFailure> failures, CancellationToken ct)
    {
        // Project and location are URL-escaped, and up to 1000 repositories are asked for per
        // page.
        var url = $"{DataformBase}/projects/{Uri.EscapeDataString(projectId)}/locations/{Uri.EscapeDataString(location)}/repositories?pageSize=1000";
        var unreachable = new List<string>();
        // The callback gathers each page's "unreachable" entries and drops those that are not
        // strings.
        var (repositories, truncated) = await ReadPages(http, url, "repositories", DataformMaxPages, null, ct,
            page => unreachable.AddRange((page["unreachable"] as JArray ?? []).Select(u => (string?)u).OfType<string>()));
        // A truncated listing throws, and the caller records it as a failure of that location
        // instead of using a partial list.
        if (truncated)
            throw DataformHttpException.Paging(url, $"more than {DataformMaxPages} pages of repositories, stopped reading");
        // Unreachable locations are recorded, yet the repositories that were listed are still
        // returned.
        if (unreachable.Count > 0)
            failures.Add(new GoogleBigQueryDataformFailure(projectId, $"locations not reachable: {string.Join(", ", unreachable)}",
                false, null, true, null, unreachable));
        return repositories;
    }

    /// <summary>
    /// The model rows of the listed repositories: each repository's released compilation, else the newest
    /// compilation of its Git branch, queried for its actions. A repository that fails is recorded and skipped.
    /// </summary>
    private async Task<List<object[]>> GetRepositoriesActions(
        HttpClient http,
        string projectId,
        IReadOnlyList<JObject> repositories,
        DataformListing listing,
        List<GoogleBigQueryDataformFailure> failures,
        List<string> warnings,
        CancellationToken ct)
    {
        var rows = new List<object[]>();
        foreach (var repository in repositories)
        {
            // A repository without a name is skipped before it is counted in the listing.
            if ((string?)repository["name"] is not { Length: > 0 } name)
                continue;
            listing.Add(name);

            // BigQuery Studio code assets are stored as repositories but never hold models.
            if ((string?)repository["labels"]?[StudioAssetLabel] is { } assetType)
            {
                listing.Diagnostics.Record(GoogleBigQueryDataformRepositoryOutcome.StudioAsset, name, assetType);
                // Known Studio asset types are only recorded; an unknown type also adds a warning.
                if (!KnownStudioAssetTypes.Contains(assetType))
                    warnings.Add($"Dataform: repository '{name}' is a BigQuery Studio asset of unknown type '{assetType}'; it was not read.");
                continue;
            }

            try
            {
                // The search object gathers release-config facts and the no-result outcome for the
                // diagnostics below.
                var search = new CompilationSearch();
                var compilation = await FindCompilationResult(http, name, search, ct);
                listing.Diagnostics.ReleaseConfigs(name, search.HasReleaseConfig, search.FromReleaseConfig);
                if (compilation is null)
                {
                    listing.Diagnostics.Record(search.NoResultOutcome, name);
                    continue;
                }

                // The compilation is a full resource name, and its `:query` method lists its
                // actions.
                var url = $"{DataformBase}/{compilation}:query?pageSize=1000";
                var (actions, truncated) = await ReadPages(http, url, "compilationResultActions", DataformMaxPages, null, ct);
                // Throwing before any row of this repository is added means a truncated repository
                // contributes no rows at all.
                if (truncated)
                    throw DataformHttpException.Paging(url, $"more than {DataformMaxPages} pages of actions, stopped reading");

                var models = 0;
                foreach (var action in actions)
                {
                    if (DataformRow(projectId, name, compilation, action) is { } row)
                    {
                        rows.Add(row);
                        models++;
                    }
                    else
                    {
                        // The reason recorded is the first non-relation action type key present on
                        // the action, else "unknown".
                        listing.Diagnostics.SkippedAction(name, NonRelationActionTypes.FirstOrDefault(t => action[t] != null) ?? "unknown");
                    }
                }

                listing.Diagnostics.Record(models > 0
                    ? GoogleBigQueryDataformRepositoryOutcome.Models
                    : GoogleBigQueryDataformRepositoryOutcome.NoRelationActions, name);
            }
            catch (DataformHttpException exception)
            {
                // Only Dataform HTTP errors are recorded here, with the repository name, and the
                // next repository is tried; other exceptions propagate.
                failures.Add(exception.ToFailure(projectId, name));
            }
        }

        return rows;
    }

    /// <summary>
    /// The compilation result to read: the released compilation of a release configuration, else the newest
    /// compilation of the Git branch without errors; null when there is none.
    /// </summary>
    private async Task<string?> FindCompilationResult(HttpClient http, string repository, CompilationSearch search, CancellationToken ct)
    {
        // Release configs are read up to CompilationResultFallbackMaxPages pages, and truncation
        // is ignored.
        var (configs, _) = await ReadPages(http, $"{DataformBase}/{repository}/releaseConfigs?pageSize=100", "releaseConfigs",
            CompilationResultFallbackMaxPages, null, ct);
        search.HasReleaseConfig = configs.Count > 0;
        // The first config in API order with a non-empty released compilation wins.
        if (configs.Select(c => (string?)c["releaseCompilationResult"]).FirstOrDefault(r => !string.IsNullOrEmpty(r)) is { } released)
        {
            search.FromReleaseConfig = true;
            return released;
        }

        // Usable means compiled without a workspace and with a missing or empty compilationErrors
        // array.
        static bool Usable(JObject c) => string.IsNullOrEmpty((string?)c["workspace"])
                                         && !((c["compilationErrors"] as JArray)?.Count > 0);
        // Results are asked newest first, and the predicate lets reading stop at the first page
        // that holds a usable one.
        var (results, _) = await ReadPages(http, $"{DataformBase}/{repository}/compilationResults?pageSize=100&orderBy=createTime%20desc",
            "compilationResults", CompilationResultSearchMaxPages, page => page.Any(Usable), ct);
        search.Saw(results);
        // The newest usable result among the pages read, or null when none was found.
        return (string?)results.FirstOrDefault(Usable)?["name"];
    }

    /// <summary>
    /// One model row of a compiled action: a table, view or incremental table, or an operations action that writes
    /// a table; null for any other action.
    /// </summary>
    private static object[]? DataformRow(string projectId, string repository, string compilation, JObject action)
    {
        string relationType;
        string definition;
        if (action["relation"] is JObject relation)
        {
            // A relation without a relationType counts as "TABLE", and a missing selectQuery
            // becomes an empty definition.
            relationType = (string?)relation["relationType"] ?? "TABLE";
            definition = (string?)relation["selectQuery"] ?? "";
        }
        else if (action["operations"] is JObject operations)
        {
            // The operations' queries are joined with ";\n", so WrittenTable can search all of
            // them at once.
            definition = string.Join(";\n", (operations["queries"] as JArray ?? []).Select(q => (string?)q));
            // An operations action is kept only when hasOutput is true or its SQL matches
            // WrittenTable.
            if ((bool?)operations["hasOutput"] != true && !WrittenTable.IsMatch(definition))
                return null;
            relationType = OperationsRelationType;
        }
        else
        {
            return null;
        }

        var target = action["target"] as JObject;
        var (database, schema, name) = ((string?)target?["database"], (string?)target?["schema"], (string?)target?["name"]);
        // A target missing database, schema or name gives no row, and the caller records the
        // action as skipped.
        if (string.IsNullOrEmpty(database) || string.IsNullOrEmpty(schema) || string.IsNullOrEmpty(name))
            return null;

        // Dependencies are taken from the relation, then the operations, then the action itself. A
        // dependency missing database or schema takes the model's own, so {name: "src"} in model
        // p.ds.t gives "p.ds.src".
        var dependencies = new JArray((action["relation"]?["dependencyTargets"] ?? action["operations"]?["dependencyTargets"] ?? action["dependencyTargets"] ?? new JArray())
            .OfType<JObject>()
            .Select(d => $"{(string?)d["database"] ?? database}.{(string?)d["schema"] ?? schema}.{(string?)d["name"]}"));
        var row = new object[DataformRowWidth];
        // Column 0 is the model key with a `|#|df` suffix, and column 1 is its dataset key with
        // `|#|s`, which TargetDatasetOf reads back.
        row[0] = database + ObjectKeySeparator + schema + ObjectKeySeparator + name + "|#|df";
        row[1] = database + ObjectKeySeparator + schema + "|#|s";
        row[2] = name;
        row[3] = (string?)action["filePath"] ?? "";
        // Tags are stored as compact JSON, "[]" when the action has none.
        row[4] = (action["relation"]?["tags"] ?? action["operations"]?["tags"] ?? new JArray()).ToString(Newtonsoft.Json.Formatting.None);
        row[DataformRelationTypeColumn] = relationType;
        row[DataformTargetColumn] = $"{database}.{schema}.{name}";
        row[DataformDependenciesColumn] = dependencies.ToString(Newtonsoft.Json.Formatting.None);
        // Only relations carry a description; operations get an empty one.
        row[8] = (string?)(action["relation"]?["relationDescriptor"]?["description"]) ?? "";
        row[9] = compilation;
        row[DataformDefinitionColumn] = definition;
        row[DataformRepositoryProjectColumn] = projectId;
        row[DataformRepositoryColumn] = repository;
        return row;
    }

    /// <summary>
    /// Table-level lineage edges from the dependencies the Dataform models declare: from each dependency to the
    /// model's target, and from an operations model's target to each further table its statements write.
    /// Only ends that are collected objects give an edge.
    /// </summary>
    internal static GoogleBigQueryDataformEdges DataformDependencyEdges(
        IReadOnlyList<object[]> dataformRows, IReadOnlyDictionary<string, string> fqnToObjectKey)
    {
        var rows = new List<object[]>();
        var seen = new HashSet<(string, string)>();
        int unscannedTargets = 0, dependencies = 0, unscannedDependencies = 0, secondTargets = 0;
        foreach (var row in dataformRows)
        {
            var target = (string)row[DataformTargetColumn];
            // The dependencies column holds the JSON array that DataformRow wrote.
            var declared = JArray.Parse((string)row[DataformDependenciesColumn]).Select(d => (string)d!).ToList();
            dependencies += declared.Count;
            // The dotted target is looked up directly, since the map's keys are the same dotted
            // bodies.
            if (!fqnToObjectKey.TryGetValue(target, out var child))
            {
                // When the target is not collected, no edge is made and all of its dependencies
                // count as unscanned.
                unscannedTargets++;
                unscannedDependencies += declared.Count;
                continue;
            }

            foreach (var dependency in declared)
            {
                // A dependency that resolves to the target's own key is dropped without being
                // counted.
                if (!fqnToObjectKey.TryGetValue(dependency, out var parent))
                    unscannedDependencies++;
                else if (parent != child && seen.Add((parent, child)))
                    rows.Add([parent, child]);
            }

            // Edges to further written tables come only from operations models.
            if ((string)row[DataformRelationTypeColumn] != OperationsRelationType)
                continue;
            foreach (Match written in WrittenTable.Matches((string)row[DataformDefinitionColumn]))
            {
                // Group 1 is the written table's dotted name; for example, an operations model
                // targeting p.ds.a whose SQL writes p.ds.b adds an edge from a's key to b's key
                // when b is collected.
                if (fqnToObjectKey.TryGetValue(written.Groups[1].Value, out var second) && second != child && seen.Add((child, second)))
                {
                    rows.Add([child, second]);
                    secondTargets++;
                }
            }
        }

        // The edge rows, then the model count and the target and dependency tallies; SecondTargets
        // counts only edges from written tables.
        return new GoogleBigQueryDataformEdges(rows, dataformRows.Count, unscannedTargets, dependencies, unscannedDependencies)
        {
            SecondTargets = secondTargets
        };
    }
}
