/*
 * DatasourceField is the shared base for datasource fields and exposes the one upstream column a
 * plain column field maps to.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;

public abstract class DatasourceField : IRowable
{
    public abstract string UniqueId { get; }

    public string? __typename { get; set; }

    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Formula { get; set; }

    public string? Role { get; set; }

    public string? DataType { get; set; }

    public bool IsHidden { get; set; }

    public string? AdditionalInfo { get; set; }

    public WithNodes<HasId>? FieldsConnection { get; set; }

    public WithNodes<HasId>? UpstreamColumnsConnection { get; set; }

    /// <summary>
    /// This returns an id only when the field type is "ColumnField" and the upstream connection
    /// holds exactly one node. It returns null when the connection is null, has no nodes, or has
    /// two or more nodes, or when the field is another type such as a calculated one.
    /// </summary>
    public string? TableColumnId()
    {
        var type = __typename;
        var upstreamColumns = UpstreamColumnsConnection?.Nodes.Select(x => x.Id).ToList();
        if (type == "ColumnField" && upstreamColumns is [var columnId])
        {
            return columnId;
        }

        return null;
    }

    public abstract object?[] ToRow();
}
