/*
 * Describes a table-level field of a published datasource, made by copying a published field's
 * values together with a table id. UniqueId joins the entity's short name and Id with a dot. ToRow
 * uses the same ten-column layout as the other field types, with the table id in the second
 * column.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;

using Processor;
using Fetcher;

public sealed class PublishedDatasourceTableField : DatasourceField
{
    public override string UniqueId => TableauEntityKey.PublishedDatasourceTableField.ShortName + "." + Id;
    string DatasourceTableId { get; }

    public PublishedDatasourceTableField(string id, string tableId, string name, string description, string dataType, string formula, string role, bool isHidden, string additionalInfo)
    {
        Id = id;
        DatasourceTableId = tableId;
        Name = name;
        Description = description;
        DataType = dataType;
        Formula = formula;
        Role = role;
        IsHidden = isHidden;
        AdditionalInfo = additionalInfo;
    }

    public override object[] ToRow()
    {
        return [
            UniqueId, DatasourceTableId, TableauUtils.TruncateName(Name), Description, DataType, Formula, Role, IsHidden, AdditionalInfo, Id
        ];
    }
}
