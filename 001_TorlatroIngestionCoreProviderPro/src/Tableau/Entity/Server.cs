/*
 * Server holds a Tableau server's id and host name and writes them as one keyed row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Server : IRowable
{
    public string UniqueId => $"{TableauEntityKey.Server.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? HostName { get; set; }

    public object?[] ToRow()
    {
        // The host name is cut to 200 characters like other names.
        return [UniqueId, TableauUtils.TruncateName(HostName), Id];
    }
}
