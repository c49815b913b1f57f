/*
 * Dashboard reuses Worksheet's fields and row layout, differing only in its key prefix and the
 * sheet ids it holds.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Dashboard : Worksheet
{
    public override string UniqueId => $"{TableauEntityKey.Dashboard.ShortName}.{Id}";

    public List<HasId>? Sheets { get; set; }
}
