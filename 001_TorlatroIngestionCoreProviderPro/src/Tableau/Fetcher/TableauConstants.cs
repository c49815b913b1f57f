/*
 * Fixed names: the .part suffix, the images folder and the metadata JSON file.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public static class TableauConstants
{
    public const string PartialImageSuffix = ".part";
    public const string Images = "images";
    public const string ConfigMetadata = "server_site_metadata.json";
}
