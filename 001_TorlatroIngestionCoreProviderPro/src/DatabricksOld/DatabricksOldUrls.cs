/*
 * Composite format strings for the Databricks REST paths, where {0} is the address each path is
 * appended to. The values are put into the paths and query strings as given; the templates do no
 * escaping of their own.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

internal static class DatabricksOldUrls
{
    public const string Token = "{0}/oidc/v1/token";
    public const string AllCatalogs = "{0}/api/2.1/unity-catalog/catalogs";
    public const string Catalog = "{0}/api/2.1/unity-catalog/catalogs/{1}";
    public const string SchemasForCatalog = "{0}/api/2.1/unity-catalog/schemas?catalog_name={1}";
    /// <summary>
    /// {1} fills catalog_name and {2} fills schema_name. Both omit flags are false, so table
    /// properties and columns are asked for.
    /// </summary>
    public const string TablesForSchema = "{0}/api/2.1/unity-catalog/tables?catalog_name={1}&schema_name={2}&omit_properties=false&omit_columns=false";
    public const string VolumesForSchema = "{0}/api/2.1/unity-catalog/volumes?catalog_name={1}&schema_name={2}";
    /// <summary>
    /// Unlike the table listing, this sets omit_properties=true.
    /// </summary>
    public const string FunctionsForSchema = "{0}/api/2.1/unity-catalog/functions?catalog_name={1}&schema_name={2}&omit_properties=true";
    public const string ModelsForSchema = "{0}/api/2.1/unity-catalog/models?catalog_name={1}&schema_name={2}";
    public const string TableLineage = "{0}/api/2.0/lineage-tracking/table-lineage?table_name={1}";
    public const string ColumnLineage = "{0}/api/2.0/lineage-tracking/column-lineage?table_name={1}&column_name={2}";
    public const string Statements = "{0}/api/2.0/sql/statements";

    public const string StatementState = "{0}/api/2.0/sql/statements/{1}";

    /// <summary>
    /// {1} is the segment after statements/ and {2} the segment after chunks/.
    /// </summary>
    public const string StatementChunk = "{0}/api/2.0/sql/statements/{1}/result/chunks/{2}";
}
