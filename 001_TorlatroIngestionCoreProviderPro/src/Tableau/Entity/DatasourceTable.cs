/*
 * DatasourceTable links a table to the datasource that uses it, under a composite key built from
 * both ids.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public abstract class DatasourceTable : IRowable
{
    protected readonly string? _uniqueId;

    public virtual string? UniqueId => _uniqueId;

    public string? Id { get; set; }

    public string? DatasourceId { get; set; }

    public string? Name { get; set; }

    protected DatasourceTable(string? tableId, string? tableName, Datasource datasource)
    {
        // This uses the datasource's raw Id, while the DatasourceId column gets its prefixed
        // UniqueId. Datasource id "d1" and table id "t9" give "d1|t9".
        _uniqueId = TableauUtils.GetDatasourceTableId(datasource.Id, tableId);
        Id = tableId;
        DatasourceId = datasource.UniqueId;
        Name = tableName;
    }

    public object?[] ToRow()
    {
        // The name is cut to 200 characters; the raw table Id stays last.
        return [UniqueId, DatasourceId, TableauUtils.TruncateName(Name), Id];
    }
}
