/*
 * Defines the fixed set of Apache Hive entity kinds, each pairing a catalog type name and numeric
 * key (handed to the SmartEnum base) with a short name that HiveNaming appends after "|#|" when it
 * builds entity keys.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

public sealed class HiveEntityKey : SmartEnum<HiveEntityKey>
{
    public static readonly HiveEntityKey Database =
        new HiveEntityKey("core_apache_hive_database", "db", 1);

    public static readonly HiveEntityKey Table =
        new HiveEntityKey("core_apache_hive_table", "tbl", 2);

    public static readonly HiveEntityKey View =
        new HiveEntityKey("core_apache_hive_view", "vw", 3);

    public static readonly HiveEntityKey TableColumn =
        new HiveEntityKey("core_apache_hive_table_column", "col", 4);

    /// <summary>
    /// Shares "col" with TableColumn, so a column key built by HiveNaming.ColumnKey has the same
    /// form whether its parent is a table or a view.
    /// </summary>
    public static readonly HiveEntityKey ViewColumn =
        new HiveEntityKey("core_apache_hive_view_column", "col", 5);

    public static readonly HiveEntityKey Partition =
        new HiveEntityKey("core_apache_hive_partition", "par", 6);

    public static readonly HiveEntityKey Function =
        new HiveEntityKey("core_apache_hive_function", "fn", 7);

    public static readonly HiveEntityKey Relation =
        new HiveEntityKey("core_apache_hive_relation", "relation", 99);

    public string ShortName { get; }

    private HiveEntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }
}
