/*
 * Queries names each metadata query and maps it to the JSON paths used to find its results and
 * page info in a GraphQL response. The key strings match the TableauEntity keys of the same name.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public static class Queries
{
    public static readonly string Dashboards;

    public static readonly string Databases;

    public static readonly string DatasourceFields;

    public static readonly string Datasources;

    public static readonly string TableColumns;

    public static readonly string Tables;

    public static readonly string Users;

    public static readonly string WorksheetFields;

    public static readonly string Worksheets;

    /// <summary>
    /// The paths mix property names with the integer index 0, so they are object arrays that
    /// ApplyJsonPath walks step by step. The three field and column entries go through nodes[0] to
    /// reach the first parent's nested connection. If the response has no nodes, the lookup yields
    /// null.
    /// </summary>
    public static readonly Dictionary<string, object[]> PageInfoPaths;

    /// <summary>
    /// Only the three top-level queries that have nested connections get a nodes path.
    /// </summary>
    public static readonly Dictionary<string, string[]> NodesPath;

    /// <summary>
    /// These paths are relative to a single node from NodesPath, not to the response root, and they
    /// find the nested page info under each parent.
    /// </summary>
    public static readonly Dictionary<string, string[]> NestedPageInfoPath;

    /// <summary>
    /// The key strings must be set before the dictionaries are built. Otherwise the initialisers
    /// would read null keys, and Dictionary.Add throws ArgumentNullException on a null key.
    /// </summary>
    static Queries()
    {
        Dashboards = "dashboards";
        Databases = "databases";
        DatasourceFields = "datasource_fields";
        Datasources = "datasources";
        TableColumns = "table_columns";
        Tables = "tables";
        Users = "users";
        WorksheetFields = "worksheet_fields";
        Worksheets = "worksheets";
        PageInfoPaths = new Dictionary<string, object[]>
        {
            {
                Dashboards, ["data", "dashboardsConnection", "pageInfo"]
            },
            {
                Databases, ["data", "databasesConnection", "pageInfo"]
            },
            {
                DatasourceFields, ["data", "datasourcesConnection", "nodes", 0, "fieldsConnection", "pageInfo"]
            },
            {
                Datasources, ["data", "datasourcesConnection", "pageInfo"]
            },
            {
                TableColumns, ["data", "tablesConnection", "nodes", 0, "columnsConnection", "pageInfo"]
            },
            {
                Tables, ["data", "tablesConnection", "pageInfo"]
            },
            {
                Users, ["data", "tableauUsersConnection", "pageInfo"]
            },
            {
                WorksheetFields, ["data", "sheetsConnection", "nodes", 0, "sheetFieldInstancesConnection", "pageInfo"]
            },
            {
                Worksheets, ["data", "sheetsConnection", "pageInfo"]
            }
        };
        NodesPath = new Dictionary<string, string[]>
        {
            {
                Worksheets, ["data", "sheetsConnection", "nodes"]
            },
            {
                Tables, ["data", "tablesConnection", "nodes"]
            },
            {
                Datasources, ["data", "datasourcesConnection", "nodes"]
            }
        };
        NestedPageInfoPath = new Dictionary<string, string[]>
        {
            {
                Worksheets, ["sheetFieldInstancesConnection", "pageInfo"]
            },
            {
                Tables, ["columnsConnection", "pageInfo"]
            },
            {
                Datasources, ["fieldsConnection", "pageInfo"]
            }
        };
    }
}
