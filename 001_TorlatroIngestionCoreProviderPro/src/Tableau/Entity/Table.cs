/*
 * Table holds a database table or custom query table and writes it as a row, with its GraphQL type
 * name first.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Table : IRowable
{
    public string? __typename { get; set; }

    public string UniqueId => $"{TableauEntityKey.Table.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Name { get; set; }

    public bool? IsEmbedded { get; set; }

    public string? Description { get; set; }

    public string? Luid { get; set; }

    public string? Schema { get; set; }

    public HasId? Database { get; set; }

    public string? Query { get; set; }

    public WithNodes<TableColumn>? ColumnsConnection { get; set; }

    public object?[] ToRow()
    {
        // Database must be set, because the null-forgiving access throws a NullReferenceException
        // otherwise. The raw database Id is written, not the prefixed Database key. A null
        // IsEmbedded becomes false.
        return [__typename, UniqueId, Name, IsEmbedded ?? false, Description, Luid, Schema, Database!.Id,Query, Id];
    }
}
