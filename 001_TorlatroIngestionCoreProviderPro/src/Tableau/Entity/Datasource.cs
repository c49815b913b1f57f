/*
 * Datasource is the shared base for embedded and published datasources; each subtype supplies its
 * own key and row layout.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public abstract class Datasource : IRowable
{
    /// <summary>
    /// The base key is the bare Id; both subtypes override it with a prefixed form.
    /// </summary>
    public virtual string? UniqueId => Id;

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? ProjectName { get; set; }

    public string? Name { get; set; }

    public bool IsCertified { get; set; }

    public List<HasId>? UpstreamDataSources { get; set; }

    public abstract object?[] ToRow();
}
