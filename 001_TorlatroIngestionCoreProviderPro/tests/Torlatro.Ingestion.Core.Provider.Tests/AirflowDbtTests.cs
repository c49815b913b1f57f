/*
 * Checks the edges AirflowDagAstAnalyzer finds in DAG source text: conditional branch, trigger and
 * sensor edges, dataset inlets and outlets, and custom operator rules that follow keyword paths.
 * It also checks that source that is too deep or broken gives no edges. Each test compares the
 * whole ordered list of edge tuples.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class AirflowDbtTests
{
    // ── Airflow DAG source analysis ──────────────────────────────────────────

    private const string Host = "203.0.113.10";

    /// <summary>
    /// Flattens each edge to a tuple so one Assert.Equal checks endpoints, kind, condition and
    /// branch label together; rules default to none.
    /// </summary>
    private static IReadOnlyList<(string From, string To, string? Kind, string? Condition, string? Branch)> Analyze(
        string source, IReadOnlyList<CustomOperatorLineageRule>? rules = null, int maxNestingDepth = 100) =>
        new AirflowDagAstAnalyzer(Host, rules ?? [], NullLogger.Instance, maxNestingDepth)
            .Analyze("dag", source)
            .Select(e => (e.FromObjectKey, e.ToObjectKey, e.EdgeKind, e.ConditionExpression, e.BranchLabel))
            .ToList();

    /// <summary>
    /// Expected dataset key: "dataset|", the host, then the first 12 hex digits of the MD5 of the
    /// URI's UTF-8 bytes, lowercased.
    /// </summary>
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

        // Branch edges carry the callable's if test and the branch that returned each task id. The
        // trigger resolves TARGET through the module constant to a DAG key and keeps its enclosing
        // if as condition. The sensor edge has neither.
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

        // CLEAN's key is built from its extra ns and name joined, not from its uri. The
        // comprehension over ALL gives copy both inlets, and step() >> copy adds no edge to the
        // list.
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
        // The path "source.tables" steps into the source keyword, through the TableSpec call, to
        // its tables keyword where SRC is found.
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
        // The sensor line leaves a parenthesis open; appending ")" closes it, while appending a
        // newline leaves the source unparsable.
        var source = """
            with DAG("deep"):
                t = BashOperator(task_id="t", bash_command=str(((("x")))))
                w = ExternalTaskSensor(task_id="w", external_dag_id="up"
            """;

        // The nested expression passes at depth 5 and gives one edge. At depth 4 the whole source
        // gives none, as broken source does under the default limit.
        Assert.Single(Analyze(source + ")", maxNestingDepth: 5));
        Assert.Empty(Analyze(source + ")", maxNestingDepth: 4));
        Assert.Empty(Analyze(source + "\n"));
    }
}
