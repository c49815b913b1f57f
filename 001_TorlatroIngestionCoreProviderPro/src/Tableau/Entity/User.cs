/*
 * User holds a Tableau user's ids and email and writes them as one keyed row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class User : IRowable
{
    public string UniqueId => $"{TableauEntityKey.User.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? Email { get; set; }

    public object?[] ToRow()
    {
        return [UniqueId, Luid, Email, Id];
    }
}
