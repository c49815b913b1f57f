/*
 * Lists the Qlik entity kinds as a fixed set of SmartEnum instances. Each instance pairs a full
 * name with a short code and a numeric id, and the name and id are passed to the base type.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

internal sealed class QlikEntityKey : SmartEnum<QlikEntityKey>
{
    public string ShortName { get; }

    /// <summary>
    /// The constructor is private, so the static fields below are the only instances. The short
    /// code is kept here rather than passed to the base.
    /// </summary>
    private QlikEntityKey(string name, string shortName, int id) : base(name, id)
    {
        ShortName = shortName;
    }

    public static readonly QlikEntityKey Space = new("core_qlik_space", "sp", 1);
    public static readonly QlikEntityKey DataSet = new("core_qlik_dataset", "ds", 2);
    public static readonly QlikEntityKey DataSetField = new("core_qlik_dataset_field", "dsf", 3);
    public static readonly QlikEntityKey App = new("core_qlik_app", "ap", 4);
    public static readonly QlikEntityKey Sheet = new("core_qlik_sheet", "sh", 5);
    public static readonly QlikEntityKey Table = new("core_qlik_table", "tb", 6);
    public static readonly QlikEntityKey TableField = new("core_qlik_table_field", "tbf", 7);
    public static readonly QlikEntityKey DataConnection = new("core_qlik_data_connection", "dc", 8);
    public static readonly QlikEntityKey Relation = new("core_qlik_relation", "dc", 9);
    public static readonly QlikEntityKey DbTable = new("core_qlik_db_table", "dbt", 10);
    public static readonly QlikEntityKey DbColumn = new("core_qlik_db_column", "dbc", 11);
}
