using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class AirflowDbtTests
{
    // ── Airflow DAG source analysis ──────────────────────────────────────────

    private const string Host = "203.0.113.10";

    private static IReadOnlyList<(string From, string To, string? Kind, string? Condition, string? Branch)> Analyze(
        string source, IReadOnlyList<CustomOperatorLineageRule>? rules = null, int maxNestingDepth = 100) =>
        new AirflowDagAstAnalyzer(Host, rules ?? [], NullLogger.Instance, maxNestingDepth)
            .Analyze("dag", source)
            .Select(e => (e.FromObjectKey, e.ToObjectKey, e.EdgeKind, e.ConditionExpression, e.BranchLabel))
            .ToList();

    private static string DatasetKey(string uri) =>
        $"dataset|{Host}|{Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(uri)))[..12].ToLowerInvariant()}";

    [Fact]
    public void WithDagBlock_BranchTriggerAndSensor_GiveConditionalEdges()
    {
        var edges = Analyze("""
            from airflow import DAG

            TARGET = "downstream"

            with DAG("etl") as dag:
                def choose(**context):
                    if context["rows"] > 100:
                        return "big"
                    else:
                        return "small"

                branch = BranchPythonOperator(task_id="branch", python_callable=choose)
                if TARGET == "downstream":
                    trigger = TriggerDagRunOperator(task_id="trigger", trigger_dag_id=TARGET)
                wait = ExternalTaskSensor(task_id="wait", external_dag_id="upstream", external_task_id="done")
            """);

        Assert.Equal(
        [
            ($"task|{Host}|etl|branch", $"task|{Host}|etl|big", "branch", "context[\"rows\"] > 100", "if"),
            ($"task|{Host}|etl|branch", $"task|{Host}|etl|small", "branch", "context[\"rows\"] > 100", "else"),
            ($"task|{Host}|etl|trigger", $"dag|{Host}|downstream", "trigger_dag", "TARGET == \"downstream\"", "if"),
            ($"task|{Host}|etl|wait", $"task|{Host}|upstream|done", "external_task_sensor", null, null),
        ], edges);
    }

    [Fact]
    public void DagDecoratorAndOperators_ReadDatasetsOfInletsAndOutlets()
    {
        var edges = Analyze("""
            RAW = Dataset("s3://bucket/raw.csv")
            CLEAN = Dataset(uri="s3://bucket/clean.csv", extra={"ns": "s3://lake/", "name": "clean"})
            ALL = [RAW, CLEAN]

            @dag(dag_id="flow")
            def flow():
                @task(inlets=[RAW], outlets=[Dataset("s3://bucket/out.csv")])
                def step():
                    return 1

                copy = BashOperator(task_id="copy", inlets=[d for d in ALL], outlets=(CLEAN,))
                step() >> copy

            flow()
            """);

        Assert.Equal(
        [
            (DatasetKey("s3://bucket/raw.csv"), $"task|{Host}|flow|copy", "inlet", null, null),
            (DatasetKey("s3://lake/clean"), $"task|{Host}|flow|copy", "inlet", null, null),
            ($"task|{Host}|flow|copy", DatasetKey("s3://lake/clean"), "outlet", null, null),
            (DatasetKey("s3://bucket/raw.csv"), $"task|{Host}|flow|step", "inlet", null, null),
            ($"task|{Host}|flow|step", DatasetKey("s3://bucket/out.csv"), "outlet", null, null),
        ], edges);
    }

    [Fact]
    public void CustomOperatorRule_FollowsDotPathThroughNestedCall()
    {
        var rule = new CustomOperatorLineageRule { ClassName = "CopyTable", InletKwargs = ["source.tables"], OutletKwargs = ["target"] };

        var edges = Analyze("""
            SRC = Dataset("postgres://db/raw")

            with DAG(dag_id="copy"):
                CopyTable(task_id="cp", source=TableSpec(tables=[SRC]), target=Dataset("s3://bucket/out"))
            """, [rule]);

        Assert.Equal(
        [
            (DatasetKey("postgres://db/raw"), $"task|{Host}|copy|cp", "custom_operator_inlet", null, null),
            ($"task|{Host}|copy|cp", DatasetKey("s3://bucket/out"), "custom_operator_outlet", null, null),
        ], edges);
    }

    [Fact]
    public void SourcePastNestingLimit_OrBroken_GivesNoEdges()
    {
        var source = """
            with DAG("deep"):
                t = BashOperator(task_id="t", bash_command=str(((("x")))))
                w = ExternalTaskSensor(task_id="w", external_dag_id="up"
            """;

        Assert.Single(Analyze(source + ")", maxNestingDepth: 5));
        Assert.Empty(Analyze(source + ")", maxNestingDepth: 4));
        Assert.Empty(Analyze(source + "\n"));
    }

    // ── Providers over HTTP served in the test process ───────────────────────

    [Fact]
    public async Task Dbt_ListsPagedProjectsThenAsksGraphqlPerJob()
    {
        var handler = new RouteHandler(request =>
        {
            var query = request.RequestUri!.Query;
            return request.RequestUri.AbsolutePath switch
            {
                "/api/v3/accounts/7/projects/" when query.Contains("offset=0") =>
                    Json("""{"data": [{"id": 1, "name": "sales"}], "extra": {"pagination": {"count": 1, "total_count": 2}}}"""),
                "/api/v3/accounts/7/projects/" when query.Contains("offset=1") =>
                    Json("""{"data": [{"id": 2, "name": "hr"}], "extra": {"pagination": {"count": 1, "total_count": 2}}}"""),
                "/api/v3/accounts/7/projects/1/environments/" when query.Contains("deployment_type=production") =>
                    Json("""{"data": [{"id": 10, "name": "prod"}]}"""),
                "/api/v2/accounts/7/jobs/" when query.Contains("environment_id=10") =>
                    Json("""{"data": [{"id": 100, "name": "nightly"}, {"id": 101, "name": "hourly"}]}"""),
                "/graphql" => Json(new JObject { ["data"] = JObject.Parse(request.Content!.ReadAsStringAsync().Result)["variables"] }.ToString()),
                _ => null
            };
        });
        var provider = new DbtProvider(new Factory(handler),
            new DbtConnectionOptions { ApiUrl = $"http://{Host}", GraphqlUrl = $"http://{Host}", AuthToken = "tok" },
            new DbtProviderSettings { AccountId = "7", ProjectFilterRegexp = "^sales$", ScanOnlyProductionDeploymentType = true },
            new EmptyIngestionLogger());

        var lists = new List<(string Type, JToken Items)>();
        await foreach (var item in provider.FetchProviderSpecific())
        {
            lists.Add(item);
        }
        var answers = new List<JToken>();
        await foreach (var answer in provider.FetchQuery("query Job($jobId: BigInt!) { job(id: $jobId) { id } }"))
        {
            answers.Add(answer);
        }

        Assert.Equal(["core_dbt_api_projects", "core_dbt_api_environments", "core_dbt_api_jobs"], lists.Select(l => l.Type));
        Assert.Equal(["sales"], lists[0].Items.Select(p => (string)p["name"]!));
        Assert.Equal(["nightly", "hourly"], lists[2].Items.Select(j => (string)j["name"]!));
        Assert.Equal(["100", "101"], answers.Select(a => (string)a["data"]!["jobId"]!));
        Assert.All(handler.Requests, r => Assert.Equal("Bearer tok", r.Headers.Authorization!.ToString()));
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Answers requests in the test process; an unknown path gets 404.</summary>
    private sealed class RouteHandler(Func<HttpRequestMessage, HttpResponseMessage?> route) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(route(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}
