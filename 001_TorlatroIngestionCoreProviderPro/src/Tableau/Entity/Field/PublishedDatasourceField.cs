/*
 * Describes a published datasource field. Its row uses the owning datasource's unique id, so
 * Datasource must be set before ToRow. ToPublishedDatasourceTableField copies every value into a
 * table-level field that has the same Id but a different unique-id prefix.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;

using Processor;
using Fetcher;

public class PublishedDatasourceField : DatasourceField
{
    public override string UniqueId => TableauEntityKey.PublishedDataSourceField.ShortName + "." + Id;

    public PublishedDatasource Datasource { get; set; }

    public override object[] ToRow()
    {
        return [
            UniqueId, Datasource.UniqueId, TableauUtils.TruncateName(Name), Description, DataType, Formula, Role, IsHidden, AdditionalInfo, Id
        ];
    }

    public PublishedDatasourceTableField ToPublishedDatasourceTableField(string tableId)
    {
        return new PublishedDatasourceTableField(Id, tableId, Name, Description, DataType, Formula, Role, IsHidden, AdditionalInfo);
    }  
}
