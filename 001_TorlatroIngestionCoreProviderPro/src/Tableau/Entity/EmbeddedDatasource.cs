/*
 * EmbeddedDatasource is a datasource stored inside a workbook; its row points at that workbook and
 * its fields hang off FieldsConnection.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class EmbeddedDatasource : Datasource
{
    public override string UniqueId => $"{TableauEntityKey.EmbeddedDataSource.ShortName}.{Id}";

    /// <summary>
    /// This is built from the workbook's Luid, not its Id, and Workbook must be set before it is
    /// read.
    /// </summary>
    public string WorkbookId => $"{TableauEntityKey.Workbook.ShortName}.{Workbook.Luid}";

    public Workbook Workbook { get; set; } = null!;

    public WithNodes<EmbeddedDatasourceField>? FieldsConnection { get; set; }

    public override object?[] ToRow()
    {
        // IsCertified comes from the base class and is never null.
        return [UniqueId, WorkbookId, TableauUtils.TruncateName(Name), IsCertified, Id];
    }
}
