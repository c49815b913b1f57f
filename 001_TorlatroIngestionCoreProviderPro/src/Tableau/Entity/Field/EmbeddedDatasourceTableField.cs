/*
 * Describes a field of an embedded datasource table, keyed by its entity's short name joined to Id
 * with a dot. ToRow emits ten columns: unique id, table id, truncated name, description, data
 * type, formula, role, hidden flag, additional info and the bare id.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;

using Processor;
using Fetcher;

public sealed class EmbeddedDatasourceTableField : DatasourceField
{
    public override string UniqueId => TableauEntityKey.EmbeddedDatasourceTableField.ShortName + "." + Id;
    string DatasourceTableId { get; }

    public EmbeddedDatasourceTableField(string id, string tableId, string name, string description, string dataType, string formula, string role, bool isHidden, string additionalInfo)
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
