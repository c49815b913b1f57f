/*
 * EmbeddedDatasourceTable only changes the key: the prefix goes in front of the composite key,
 * giving prefix plus ".d1|t9".
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public class EmbeddedDatasourceTable(string? tableId, string? tableName, Datasource datasource)
    : DatasourceTable(tableId, tableName, datasource)
{
    public override string UniqueId => $"{TableauEntityKey.EmbeddedDataSourceTable.ShortName}.{base.UniqueId}";
}
