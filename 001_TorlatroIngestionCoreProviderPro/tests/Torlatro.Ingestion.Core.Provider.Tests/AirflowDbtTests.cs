using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class AirflowDbtTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("airflow-dbt-keboola-soda-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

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
    public async Task Airflow_FetchDataFromApis_WritesRestEntitiesAndSourceLineage()
    {
        var handler = new RouteHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v2/version" => Json("""{"version": "3.0.1"}"""),
            "/api/v2/connections" => Json("""{"connections": [{"connection_id": "pg", "conn_type": "postgres", "host": "db", "port": 5432}]}"""),
            "/api/v2/variables" => Json("""{"variables": [{"key": "env", "is_encrypted": false}]}"""),
            "/api/v2/pools" => Json("""{"pools": [{"name": "default_pool", "slots": 128}]}"""),
            "/api/v2/datasets" => Json("""{"datasets": []}"""),
            "/api/v2/assets" => Json("""{"assets": [{"uri": "s3://bucket/raw.csv", "producing_tasks": [{"dag_id": "etl", "task_id": "load"}]}]}"""),
            "/api/v2/dags" => Json("""{"dags": [{"dag_id": "etl", "is_paused": false}]}"""),
            "/api/v2/dags/etl/tasks" => Json("""{"tasks": [{"task_id": "load", "downstream_task_ids": ["report"]}, {"task_id": "report"}]}"""),
            "/api/v2/dagSources/etl" => Json(new JObject
            {
                ["content"] = """
                    with DAG("etl"):
                        report = BashOperator(task_id="report", inlets=[Dataset("s3://bucket/raw.csv")])
                        if True:
                            go = TriggerDagRunOperator(task_id="go", trigger_dag_id="next")
                    """
            }.ToString()),
            _ => null
        });
        var provider = new AirflowProvider(NullLoggerFactory.Instance, new Factory(handler),
            new AirflowConnectionOptions { Hostname = $"http://{Host}", Username = "", Password = "", ApiToken = "secret" },
            AirflowSettings.Default);

        var files = (await provider.FetchDataFromApis(_folder)).ToDictionary(f => f.MessageType, f => f.FilePath);

        Assert.All(handler.Requests, r => Assert.Equal("Bearer secret", r.Headers.Authorization!.ToString()));
        Assert.Equal($"[\"airflow|{Host}\",\"{Host}\",\"{Host}\",\"3.0.1\"]", Rows(files["core_airflow_instance"])[0].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal($"connection|{Host}|pg", (string)Rows(files["core_airflow_connection"])[0][0]!);
        Assert.Equal("postgres", (string)Rows(files["core_airflow_connection"])[0][4]!);
        Assert.Equal(2, Rows(files["core_airflow_task"]).Count);
        var dataset = DatasetKey("s3://bucket/raw.csv");
        Assert.Equal([$"task|{Host}|etl|load>{dataset}", $"{dataset}>task|{Host}|etl|report"], Edges(files["core_airflow_data_lineage"]));
        Assert.Equal([$"task|{Host}|etl|load>task|{Host}|etl|report"], Edges(files["core_airflow_task_dependency"]));
        Assert.Equal([$"task|{Host}|etl|go>dag|{Host}|next"], Edges(files["core_airflow_conditional_lineage"]));
    }

    private static JArray Rows(string path) => JArray.Parse(File.ReadAllText(path));

    private static IEnumerable<string> Edges(string path) => Rows(path).Select(r => $"{r[0]}>{r[1]}");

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
