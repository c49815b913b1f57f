/*
 * TableauEntity is a fixed set of named keys that turn into plain strings implicitly, so an
 * instance can be passed wherever a key string is expected.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class TableauEntity
{
    /// <summary>
    /// The private constructor means the static fields below are the only instances.
    /// </summary>
    private TableauEntity(string key)
    {
        Key = key;
    }

    public string Key { get; }

    /// <summary>
    /// The conversion returns the key string, for example Tables becomes "tables".
    /// </summary>
    public static implicit operator string(TableauEntity entity) => entity.Key;

    public static readonly TableauEntity Dashboards = new("dashboards");

    public static readonly TableauEntity Databases = new("databases");

    public static readonly TableauEntity DatasourceFields = new("datasource_fields");

    public static readonly TableauEntity DataSources = new("datasources");

    public static readonly TableauEntity TableColumns = new("table_columns");

    public static readonly TableauEntity Tables = new("tables");

    public static readonly TableauEntity Users = new("users");

    public static readonly TableauEntity WorksheetFields = new("worksheet_fields");

    public static readonly TableauEntity Worksheets = new("worksheets");

    /// <summary>
    /// The last three keys carry a "rest_" prefix and have no entries in Queries' path maps, unlike
    /// the GraphQL-side keys.
    /// </summary>
    public static readonly TableauEntity Projects = new("rest_projects");

    public static readonly TableauEntity Workbooks = new("rest_workbooks");

    public static readonly TableauEntity RestDataSources = new("rest_public_datasources");
}
