/*
 * EmbeddedDatasourceField is a field of an embedded datasource; it can write its own row or be
 * copied into a table-scoped field.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;

public class EmbeddedDatasourceField : DatasourceField
{
    public override string UniqueId => $"{TableauEntityKey.EmbeddedDataSourceField.ShortName}.{Id}";

    public EmbeddedDatasource Datasource { get; set; } = null!;

    public override object?[] ToRow()
    {
        // The parent reference comes first after the key, so Datasource must be set before this is
        // called.
        return
        [
            UniqueId,
            Datasource.UniqueId,
            TableauUtils.TruncateName(Name),
            Description,
            DataType,
            Formula,
            Role,
            IsHidden,
            AdditionalInfo,
            Id
        ];
    }

    /// <summary>
    /// This copies the field's values, with the table id, into a new object and leaves out the
    /// Datasource link.
    /// </summary>
    public EmbeddedDatasourceTableField ToEmbeddedDatasourceTableField(string? tableId)
    {
        return new EmbeddedDatasourceTableField(Id, tableId, Name, Description, DataType, Formula, Role, IsHidden,
            AdditionalInfo);
    }
}
