/*
 * Workbook holds workbook metadata and writes it as a row linked to its project's key.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Workbook : IRowable
{
    public string UniqueId => $"{TableauEntityKey.Workbook.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? WebpageUrl { get; set; }

    public string? Size { get; set; }

    public string? CreatedAt { get; set; }

    public string? UpdatedAt { get; set; }

    public string? ImageBase64 { get; set; }

    public Project Project { get; set; } = null!;

    public object?[] ToRow()
    {
        // Project must be set, because its UniqueId is read here. Description comes after the raw
        // Id, unlike most rows.
        return
        [
            UniqueId,
            Project.UniqueId,
            TableauUtils.TruncateName(Name),
            WebpageUrl,
            int.Parse(Size ?? "0"),
            CreatedAt,
            UpdatedAt,
            ImageBase64,
            Id,
            Description
        ];
    }
}
