/*
 * Options for the file service: its base URL and bearer token, both checked non-blank by
 * FileServiceSettingsValidator.
 */
namespace Torlatro.Ingestion.Core.Model.Settings;

public sealed class FileServiceSettings
{
    public string? UrlAddress { get; set; }
    public string? BearerToken { get; set; }
}
