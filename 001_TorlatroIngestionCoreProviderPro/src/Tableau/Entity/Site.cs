/*
 * Site holds a site's id, server UUID, URL and name, written as one keyed row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Site : IRowable
{
    public string UniqueId => $"{TableauEntityKey.Site.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? ServerUuid { get; set; }

    public string? Url { get; set; }

    public string? SiteName { get; set; }

    public object?[] ToRow()
    {
        // The server UUID is written as given, not turned into a prefixed key.
        return [UniqueId, ServerUuid, Url, TableauUtils.TruncateName(SiteName), Id];
    }
}
