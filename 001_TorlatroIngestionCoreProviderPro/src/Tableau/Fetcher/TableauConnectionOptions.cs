/*
 * TableauConnectionOptions holds the host, site content URL and personal access token used by
 * TableauDataFetcher to sign in and to build request URLs.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class TableauConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Host is used as the URL base, with "/api/..." added straight after it.
    /// </summary>
    public string? Host { get; init; }

    public string? SiteName { get; init; }

    public string? TokenName { get; init; }

    [SensitiveInfo]
    public string? TokenSecret { get; init; }
}
