/*
 * Exercises GoogleBigQueryProvider and its helper types by replacing the listing, query, locating
 * and HTTP calls with delegates and fake clients, so no live service is called. Provider builds an
 * instance with a fixed job project, a region setting and project and dataset patterns. The scan
 * tests install delegates, call InitializeRegion and then GetDatasetsToBeProcessed before checking
 * placeholder substitution or the gone check. The lineage and Dataform tests pass fake APIs
 * straight to the collection methods. They compare the results with object keys whose name parts
 * are joined by Sep and end in a "|#|" type suffix.
 */
using System.Net;
using System.Text.RegularExpressions;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.BigQuery.V2;
using Google.Cloud.DataCatalog.Lineage.V1;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public class BigQueryTests
{
    /// <summary>
    /// Joins the name parts of object and column keys; the C# literal is the three characters pipe,
    /// backslash, pipe.
    /// </summary>
    private const string Sep = "|\\|";

    /// <summary>
    /// Settings start from an empty JObject, and a null dataset list becomes an empty array.
    /// </summary>
    private static GoogleBigQueryProvider Provider(string region, string[] projects, string[]? datasets = null) =>
        new(new GoogleBigQueryProviderConnectionOptions { ProjectId = "job-p" },
            new GoogleBigQueryProviderSettings(new JObject(), null)
            {
                Region = region,
                Projects = projects,
                Datasets = datasets ?? []
            });

    /// <summary>
    /// Gives one STRING column named schema_name with one row per name, which the fake QueryRunner
    /// returns as the datasets of a project.
    /// </summary>
    private static BigQueryResults SchemaNames(params string[] names)
    {
        var schema = new TableSchema { Fields = [new TableFieldSchema { Name = "schema_name", Type = "STRING" }] };
        return new BigQueryResults(schema, names.Select(n => new BigQueryRow(schema, [n])).ToList());
    }

    /// <summary>
    /// Only the query text and the "table" message type are set; ProcessTransformation substitutes
    /// placeholders in the text.
    /// </summary>
    private static QueryRequest Query(string text) =>
        new(null!, new IngestionQueryVm { MessageType = "table", Query = text }, null);

    [Fact]
    public async Task Scans_the_datasets_of_the_projects_a_pattern_selects_and_fills_the_query_for_each()
    {
        // The regex picks sales-eu, sales-old and sales-us from the listed projects, the exclusion
        // removes sales-old, and the literal ops is kept although the lister never returns it; hr
        // matches nothing.
        var provider = Provider("europe-west3", ["regex:sales-.*", "!regex:sales-old", "ops"], ["dw"]);
        provider.ProjectLister = _ => Task.FromResult<IReadOnlyList<string>>(["sales-eu", "sales-old", "sales-us", "hr"]);
        var asked = new List<string>();
        provider.QueryRunner = sql =>
        {
            // Recovers the project from the `project.region-europe-west3` qualifier, which shows
            // that one regional query is run per selected project.
            var project = Regex.Match(sql, "`([^`]+)\\.region-europe-west3`").Groups[1].Value;
            asked.Add(project);
            // sales-us has only "raw", so the "dw" filter leaves it no dataset, while "tmp" is
            // dropped from the others.
            return Task.FromResult(project == "sales-us" ? SchemaNames("raw") : SchemaNames("dw", "tmp"));
        };
        provider.InitializeRegion();

        var datasets = await provider.GetDatasetsToBeProcessed();

        Assert.Equal(["ops.dw", "sales-eu.dw"], datasets);
        // Sorted before comparing because the assertion does not depend on the order in which the
        // project queries run.
        Assert.Equal(["ops", "sales-eu", "sales-us"], asked.Order());
        var query = Query("SELECT '_##PROJECT##_', '_##DATASET_NAME##_', _##PROJECT_ONCE##_ FROM `_##DATASET##_`.INFORMATION_SCHEMA.TABLES, `_##REGION##_`.X WHERE 1=1_##BASE_ONLY##_");
        // For "sales-eu.dw", _##PROJECT##_ becomes sales-eu, _##DATASET_NAME##_ becomes dw,
        // _##DATASET##_ becomes sales-eu.dw, _##REGION##_ becomes sales-eu.region-europe-west3,
        // _##PROJECT_ONCE##_ becomes TRUE and _##BASE_ONLY##_ becomes empty.
        Assert.Equal("SELECT 'sales-eu', 'dw', TRUE FROM `sales-eu.dw`.INFORMATION_SCHEMA.TABLES, `sales-eu.region-europe-west3`.X WHERE 1=1",
            provider.ProcessTransformation(query, "sales-eu.dw"));
    }

    /// <summary>
    /// Carries both the HTTP status and a single error reason, so each test case can pair a status
    /// with a reason string.
    /// </summary>
    private static Google.GoogleApiException ApiError(HttpStatusCode status, string reason) =>
        new("bigquery", reason)
        {
            HttpStatusCode = status,
            Error = new Google.Apis.Requests.RequestError { Code = (int)status, Message = reason, Errors = [new Google.Apis.Requests.SingleError { Reason = reason }] }
        };

    [Fact]
    public async Task A_query_is_tried_again_on_a_temporary_error_but_not_on_an_exceeded_quota()
    {
        var provider = Provider("europe-west3", ["p"]);
        // A zero delay lets the two retries run without waiting.
        provider.QueryRetryDelay = TimeSpan.Zero;
        var retries = new List<int>();
        provider.QueryRetrying = (attempt, _, _) => retries.Add(attempt);
        // Two failures (503 backendError, then 429 rateLimitExceeded) come before the success, so
        // the retry callback reports attempts 1 and 2.
        var failures = new Queue<Google.GoogleApiException>([ApiError(HttpStatusCode.ServiceUnavailable, "backendError"), ApiError(HttpStatusCode.TooManyRequests, "rateLimitExceeded")]);
        provider.QueryRunner = _ => failures.TryDequeue(out var failure) ? Task.FromException<BigQueryResults>(failure) : Task.FromResult(SchemaNames("ds"));

        Assert.Single(await provider.RunQuery("SELECT 1"));
        Assert.Equal([1, 2], retries);

        // A 403 quotaExceeded error is thrown straight out of RunQuery, and the unchanged list
        // shows that no retry was announced.
        provider.QueryRunner = _ => Task.FromException<BigQueryResults>(ApiError(HttpStatusCode.Forbidden, "quotaExceeded"));
        await Assert.ThrowsAsync<Google.GoogleApiException>(() => provider.RunQuery("SELECT 1"));
        Assert.Equal([1, 2], retries);
    }

    [Fact]
    public void A_pattern_that_selects_no_project_stops_the_scan_and_literals_ignore_exclusions()
    {
        // ".*-prd" matches core-prd and legacy-prd, "!regex:legacy-.*" removes legacy-prd, and the
        // literal legacy-dw stays although it matches the exclusion and is not among the available
        // names.
        var selector = GoogleBigQueryProjectSelector.Parse("Projects", ["regex:.*-prd", "!regex:legacy-.*", "legacy-dw"]);
        Assert.Equal(["core-prd", "legacy-dw"], selector.Resolve(["core-prd", "legacy-prd", "dev"]));

        var unmatched = GoogleBigQueryProjectSelector.Parse("Projects", ["regex:.*-prd", "regex:x.*"]);
        // The error message quotes the pattern that matched nothing.
        Assert.Contains("'regex:x.*'", Assert.Throws<ArgumentException>(() => unmatched.Resolve(["core-prd"])).Message);
        // A list that holds only exclusions is rejected when it is parsed.
        Assert.Throws<ArgumentException>(() => GoogleBigQueryProjectSelector.Parse("Projects", ["!regex:legacy-.*"]));
    }

    [Fact]
    public void Region_lists_are_normalized_and_auto_cannot_be_mixed_in()
    {
        // "EU" and "eu" collapse into one entry, and the "region-" prefix is removed, giving eu
        // and europe-west3.
        var list = GoogleBigQueryRegionSetting.Parse("EU; region-europe-west3, eu");
        Assert.Equal(GoogleBigQueryRegionMode.List, list.Mode);
        Assert.Equal(["eu", "europe-west3"], list.Locations);
        Assert.Throws<ArgumentException>(() => GoogleBigQueryRegionSetting.Parse("auto, us"));
        // The entry "eu--x" makes the whole list invalid.
        Assert.Throws<ArgumentException>(() => GoogleBigQueryRegionSetting.Parse("europe-west3, eu--x"));
    }

    [Fact]
    public async Task Auto_region_addresses_each_dataset_in_its_own_location()
    {
        var provider = Provider("auto", ["p"]);
        // ds1 has a listed location, ds2 and gone have none, and bad.name contains a dot.
        provider.DatasetLister = (_, _) => Task.FromResult<IReadOnlyList<(string, string)>>(
            [("ds1", "EU"), ("ds2", ""), ("bad.name", "us"), ("gone", "")]);
        // Only ds2 is located; gone gets null and is dropped, and bad.name is dropped and reported
        // in DescribeRegions.
        provider.DatasetLocator = (_, dataset, _) => Task.FromResult(dataset == "ds2" ? "europe-west3" : null);
        provider.InitializeRegion();

        Assert.Equal(["p.ds1", "p.ds2"], await provider.GetDatasetsToBeProcessed());

        Assert.Equal("`p.region-europe-west3`", provider.ProcessTransformation(Query("`_##REGION##_`"), "p.ds2"));
        // Each dataset gets its own location in the region qualifier, with the listed "EU"
        // lowercased to eu.
        Assert.Equal("`p.region-eu`", provider.ProcessTransformation(Query("`_##REGION##_`"), "p.ds1"));
        Assert.Equal(2, provider.ListedDatasetCount("p"));
        Assert.Contains(provider.DescribeRegions(), line => line.Contains("[p.bad.name]"));
    }

    [Fact]
    public async Task A_previously_scanned_dataset_that_still_exists_is_not_confirmed_gone()
    {
        var provider = Provider("europe-west3", ["p"]);
        provider.QueryRunner = _ => Task.FromResult(SchemaNames("ds1"));
        provider.DatasetLocator = (_, dataset, _) => Task.FromResult(dataset == "moved" ? "us" : null);
        provider.InitializeRegion();
        await provider.GetDatasetsToBeProcessed();

        // p.ds1 is in the current scan, p.deleted is not found by the locator, and other.moved
        // would be found, yet the result holds only p.moved.
        var notGone = await provider.DatasetsNotConfirmedGone(["p.ds1", "p.moved", "p.deleted", "other.moved"], default);

        Assert.Equal(["p.moved"], notGone);
        Assert.Contains("p.moved: it still exists (location 'us')", provider.DescribeNotConfirmedGone(notGone));
    }

    /// <summary>
    /// SearchLinksAsync serves the Links delegate, and the other calls return one process, one run
    /// named under the request parent and one event that links p.ds.a to p.ds.b on the column id.
    /// </summary>
    private sealed class LineageApi : IBigQueryLineageApi
    {
        public Func<SearchLinksRequest, IEnumerable<Link>> Links { get; init; } = _ => [];

        public IAsyncEnumerable<Link> SearchLinksAsync(SearchLinksRequest request, CancellationToken ct) =>
            Links(request).ToAsyncEnumerable();

        public IAsyncEnumerable<ProcessLinks> BatchSearchLinkProcessesAsync(BatchSearchLinkProcessesRequest request, CancellationToken ct) =>
            new[] { new ProcessLinks { Process = "processes/1" } }.ToAsyncEnumerable();

        public IAsyncEnumerable<Run> ListRunsAsync(ListRunsRequest request, CancellationToken ct) =>
            new[] { new Run { Name = request.Parent + "/runs/1" } }.ToAsyncEnumerable();

        public IAsyncEnumerable<LineageEvent> ListLineageEventsAsync(ListLineageEventsRequest request, CancellationToken ct)
        {
            var lineageEvent = new LineageEvent();
            lineageEvent.Links.Add(Link("bigquery:p.ds.a", "bigquery:p.ds.b", "id"));
            return new[] { lineageEvent }.ToAsyncEnumerable();
        }
    }

    private static Link Link(string source, string target, string? field = null)
    {
        // The link name is built from the fixed location path plus source and target, so each
        // source and target pair gets its own name.
        var link = new Link { Name = "projects/p/locations/europe-west3/links/" + source + target, Source = new EntityReference { FullyQualifiedName = source }, Target = new EntityReference { FullyQualifiedName = target } };
        // When a field is given, it is added to both ends, making the link a column link.
        if (field != null)
        {
            link.Source.Field.Add(field);
            link.Target.Field.Add(field);
        }
        return link;
    }

    /// <summary>
    /// Maps dotted table names to the scanned object keys that lineage rows must use; t and v are
    /// the type suffixes.
    /// </summary>
    private static readonly Dictionary<string, string> Objects = new()
    {
        ["p.ds.a"] = $"p{Sep}ds{Sep}a|#|t",
        ["p.ds.b"] = $"p{Sep}ds{Sep}b|#|v",
    };

    [Fact]
    public async Task Lineage_edges_join_the_scanned_objects_of_a_served_link_page()
    {
        var provider = Provider("europe-west3", ["p"]);
        var api = new LineageApi
        {
            Links = request => request.Source?.FullyQualifiedName == "bigquery:p.ds.a"
                ? [Link("bigquery:p.ds.a", "bigquery:p.ds.b"), Link("bigquery:p.ds.a", "bigquery:p.ds.a"), Link("bigquery:p.ds.a", "bigquery:other.ds.x")]
                : []
        };
        // Column keys for id in a and b, so that the event's column link can be joined to scanned
        // columns.
        var columns = new HashSet<string> { $"p{Sep}ds{Sep}a{Sep}id|#|tc", $"p{Sep}ds{Sep}b{Sep}id|#|vc" };

        var result = await provider.CollectLineageEdges(api, Objects, columns, 2, 5);

        // Only the a to b link becomes an object edge; the column edge comes from the fake's
        // lineage event, which is the only source of a field.
        Assert.Equal(
            [[Objects["p.ds.a"], Objects["p.ds.b"]], [$"p{Sep}ds{Sep}a{Sep}id|#|tc", $"p{Sep}ds{Sep}b{Sep}id|#|vc"]],
            result.Rows);
        // Of the self-link and the link to other.ds.x, exactly one is counted as dropped.
        Assert.Equal(1, result.DroppedLinks);
        Assert.False(result.IsIncomplete);
    }

    [Fact]
    public async Task An_unreachable_lineage_endpoint_stops_the_pass_and_leaves_everything_unconfirmed()
    {
        var provider = Provider("europe-west3", ["p"]);
        // Every link search fails with Unavailable, which trips the global breaker.
        var api = new LineageApi { Links = _ => throw new RpcException(new Status(StatusCode.Unavailable, "down")) };
        var objects = Enumerable.Range(0, 8).ToDictionary(i => $"p.ds.t{i}", i => $"p{Sep}ds{Sep}t{i}|#|t");

        var result = await provider.CollectLineageEdges(api, objects, new HashSet<string>(), 1, 3);

        Assert.Equal(StatusCode.Unavailable, result.GlobalBreakerStatus);
        Assert.Same(GoogleBigQueryLineageScope.Everything, result.Unconfirmed);
        // None of the eight objects is confirmed: each is counted as not probed or skipped, and no
        // row is produced.
        Assert.True(result.NotProbedEntities + result.SkippedEntities == 8 && result.Rows.Count == 0);
    }

    /// <summary>
    /// Answers only the listed path-and-query strings with 200, and answers anything else with a
    /// 404 error body.
    /// </summary>
    private sealed class DataformApi(Dictionary<string, string> pages) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(pages.TryGetValue(request.RequestUri!.PathAndQuery, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"error\":{\"message\":\"no such page\"}}") });
    }

    [Fact]
    public async Task Dataform_models_are_read_from_the_released_compilation_and_give_lineage_edges()
    {
        var provider = Provider("europe-west3", ["p"]);
        // The repository sits under the job project job-p, not under the scanned project p.
        const string repo = "projects/job-p/locations/europe-west3/repositories/r1";
        const string compilation = repo + "/compilationResults/c1";
        using var http = new HttpClient(new DataformApi(new()
        {
            ["/v1beta1/projects/job-p/locations/europe-west3/repositories?pageSize=1000"] =
                $"{{\"repositories\":[{{\"name\":\"{repo}\"}},{{\"name\":\"projects/job-p/locations/europe-west3/repositories/nb\",\"labels\":{{\"single-file-asset-type\":\"notebook\"}}}}]}}",
            [$"/v1beta1/{repo}/releaseConfigs?pageSize=100"] = $"{{\"releaseConfigs\":[{{\"releaseCompilationResult\":\"{compilation}\"}}]}}",
            [$"/v1beta1/{compilation}:query?pageSize=1000"] =
                "{\"compilationResultActions\":[" +
                "{\"target\":{\"database\":\"p\",\"schema\":\"ds\",\"name\":\"b\"},\"relation\":{\"relationType\":\"VIEW\",\"selectQuery\":\"SELECT 1\",\"dependencyTargets\":[{\"database\":\"p\",\"schema\":\"ds\",\"name\":\"a\"}]}}," +
                "{\"target\":{\"database\":\"p\",\"schema\":\"ds\",\"name\":\"check\"},\"assertion\":{}}]}"
        }));

        var result = await provider.CollectConfiguredDataformActions(http);

        Assert.Empty(result.Failures);
        var model = Assert.Single(result.Rows);
        // Positions 5, 6, 7, 11 and 12 hold the relation type, the target, the JSON array of
        // dependencies, the job project and the repository.
        Assert.Equal(["VIEW", "p.ds.b", "[\"p.ds.a\"]", "job-p", repo],
            [model[5], model[6], model[7], model[11], model[12]]);
        Assert.Equal(1, result.Diagnostics.Count(GoogleBigQueryDataformRepositoryOutcome.Models));
        Assert.Equal(1, result.Diagnostics.Count(GoogleBigQueryDataformRepositoryOutcome.StudioAsset));
        // The assertion yields no row and is only counted by its action type.
        Assert.Equal(1, result.Diagnostics.SkippedActionsByType["assertion"]);
        // Maps each dependency-to-target pair through Objects into an edge between object keys,
        // here a to b.
        var edges = GoogleBigQueryProvider.DataformDependencyEdges(result.Rows, Objects);
        Assert.Equal([[Objects["p.ds.a"], Objects["p.ds.b"]]], edges.Rows);
    }
}
