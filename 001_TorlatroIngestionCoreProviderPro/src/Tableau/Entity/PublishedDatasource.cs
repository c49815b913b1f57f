/*
 * PublishedDatasource is a datasource published on its own; unlike the embedded kind, its row
 * points at a site rather than a workbook.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class PublishedDatasource : Datasource
{
    public string? SiteId { get; set; }

    public override string UniqueId => $"{TableauEntityKey.PublishedDataSource.ShortName}.{Id}";

    public Workbook Workbook { get; set; } = null!;

    public WithNodes<PublishedDatasourceField>? FieldsConnection { get; set; }

    public override object?[] ToRow()
    {
        // The second column is SiteId exactly as it was set, with no prefix added here.
        return [UniqueId, SiteId, TableauUtils.TruncateName(Name), IsCertified, Id];
    }
}
