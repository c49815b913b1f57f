/*
 * Carries the info block of an API document (title, terms, contact, license, version) and emits it
 * as one ten-column row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiInfo : IRowable
{
    /// <summary>
    /// The key is the Information short name, a colon, then the lowercased title, so titles that
    /// differ only in case give the same key.
    /// </summary>
    public string UniqueId => $"{OpenApiEntityKey.Information.ShortName}:{Title.ToLower()}";
    
    
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? TermsOfService { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactUrl { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseUrl { get; set; }
    public string? Version { get; set; }

    public object?[] ToRow() => [
        UniqueId,
        Title,
        Description,
        TermsOfService,
        ContactName,
        ContactEmail,
        ContactUrl,
        LicenseName,
        LicenseUrl,
        Version
    ];
}
