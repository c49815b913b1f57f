/*
 * Tag strings for ingestion log messages: run-stage tags such as queued, started and finished,
 * then one tag per integration. As const values they are compiled into callers, so a changed value
 * needs callers rebuilt.
 */
namespace Torlatro.Ingestion.Shared.Logging;
/// <summary>
/// Tags used to categorize ingestion log messages
/// </summary>
public static class IngestionLogTag
{
    public const string General = "General";
    public const string Query = "Query";
    public const string Queued = "Queued";
    public const string Started = "Started";
    public const string Finished = "Finished";
    public const string Runtime = "Runtime";
    public const string PowerBi = "PowerBi";
    /// <summary>
    /// Several values differ from their field names by spaces or case (for example "dbt"), so match
    /// on the value.
    /// </summary>
    public const string MicrosoftFabric = "Microsoft Fabric";
    public const string Metabase = "Metabase";
    public const string GoogleBigQuery = "Google BigQuery";
    public const string QlikSenseEnterprise = "Qlik Sense Enterprise";
    public const string Dbt = "dbt";
    public const string Tableau = "Tableau";
    public const string QlikCloud = "Qlik Cloud";
    public const string OpenApi = "OpenAPI";
}
