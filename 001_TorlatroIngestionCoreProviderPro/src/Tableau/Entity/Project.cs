/*
 * Project holds a project and resolves its parent, either another project or the site, so that the
 * rows form a tree.
 */
using System.Diagnostics.CodeAnalysis;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Project : IRowable
{
    public string UniqueId => $"{TableauEntityKey.Project.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? CreatedAt { get; set; }

    public string? UpdatedAt { get; set; }

    public string? ParentProjectId { get; set; }

    private string? SiteId { get; set; }

    /// <summary>
    /// A nested project points at its parent project's prefixed key. A top-level project falls back
    /// to the site key, which is null unless SetSideId was called first.
    /// </summary>
    private string? ParentId =>
        ParentProjectId != null
            ? $"{TableauEntityKey.Project.ShortName}.{ParentProjectId}"
            : SiteId;

    /// <summary>
    /// Call this before ToRow for top-level projects, otherwise their parent column is null.
    /// </summary>
    public void SetSideId(Site site)
    {
        SiteId = site.UniqueId;
    }

    public object?[] ToRow()
    {
        return [UniqueId, ParentId, TableauUtils.TruncateName(Name), Description, CreatedAt, UpdatedAt, Id];
    }
}
