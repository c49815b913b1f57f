using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

/// <summary>
/// Enumerates the Airflow entity kinds as SmartEnum values, each with a full name, a short name and
/// a numeric key from 1 to 10. The AST analyzer builds its dag, task and dataset keys from
/// ShortName, followed by the host name.
/// </summary>
public sealed class AirflowEntityKey : SmartEnum<AirflowEntityKey>
{
    /// <summary>
    /// Short prefix for entity keys; for example, Dag gives "dag" in "dag|host|dagId".
    /// </summary>
    public string ShortName { get; }

    /// <summary>
    /// The private constructor makes the ten static fields below the only instances.
    /// </summary>
    private AirflowEntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }

    public static readonly AirflowEntityKey Instance = new("core_airflow_instance", "airflow", 1);
    public static readonly AirflowEntityKey Dag = new("core_airflow_dag", "dag", 2);
    public static readonly AirflowEntityKey Task = new("core_airflow_task", "task", 3);
    public static readonly AirflowEntityKey Connection = new("core_airflow_connection", "connection", 4);
    public static readonly AirflowEntityKey Variable = new("core_airflow_variable", "variable", 5);
    public static readonly AirflowEntityKey Pool = new("core_airflow_pool", "pool", 6);
    public static readonly AirflowEntityKey Dataset = new("core_airflow_dataset", "dataset", 7);
    public static readonly AirflowEntityKey DataLineage = new("core_airflow_data_lineage", "data_lineage", 8);
    public static readonly AirflowEntityKey TaskDependency = new("core_airflow_task_dependency", "task_dependency", 9);
    public static readonly AirflowEntityKey ConditionalLineage = new("core_airflow_conditional_lineage", "conditional_lineage", 10);
}
