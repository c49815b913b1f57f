/*
 * Worksheet holds a sheet and writes it as a row linked to its workbook. Dashboard inherits this
 * layout and changes only the key.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public class Worksheet : IRowable
{
    /// <summary>
    /// This is virtual so that Dashboard rows carry the dashboard prefix while ToRow stays shared.
    /// </summary>
    public virtual string? UniqueId => $"{TableauEntityKey.Worksheet.ShortName}.{Id}";

    /// <summary>
    /// This reads Workbook.Luid with no null check, so it throws when Workbook is null even though
    /// the property allows null.
    /// </summary>
    public string WorkbookId => $"{TableauEntityKey.Workbook.ShortName}.{Workbook.Luid}";

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? Name { get; set; }

    public string? CreatedAt { get; set; }

    public string? UpdatedAt { get; set; }

    public Workbook? Workbook { get; set; }

    public WithNodes<HasId>? SheetFieldInstancesConnection { get; set; }

    public string? ImageBase64 { get; set; }

    public object?[] ToRow()
    {
        return [UniqueId, WorkbookId, TableauUtils.TruncateName(Name), CreatedAt, UpdatedAt, ImageBase64, Id];
    }
}
