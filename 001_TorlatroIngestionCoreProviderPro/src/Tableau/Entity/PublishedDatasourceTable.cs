/*
 * PublishedDatasourceTable differs from its base only by putting its own prefix in front of the
 * "datasource|table" composite key.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public class PublishedDatasourceTable(string? tableId, string? tableName, Datasource datasource)
    : DatasourceTable(tableId, tableName, datasource)
{
    public override string UniqueId => $"{TableauEntityKey.PublishedDataSourceTable.ShortName}.{base.UniqueId}";
}
