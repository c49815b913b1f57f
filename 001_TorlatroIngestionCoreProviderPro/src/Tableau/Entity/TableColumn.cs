/*
 * TableColumn holds a column of a table and writes it as a row tied to the owning table's id.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class TableColumn : IRowable
{
    public string UniqueId => $"{TableauEntityKey.TableColumn.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? RemoteType { get; set; }

    public HasId? Table { get; set; }

    public object?[] ToRow()
    {
        // Table must be set, or reading Table.Id throws. The raw table Id is written, not the
        // prefixed key.
        return [UniqueId, Table!.Id,Luid, Name, Description, RemoteType, Id];
    }
}
