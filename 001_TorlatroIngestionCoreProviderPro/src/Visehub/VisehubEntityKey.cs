using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// Object kinds the Visehub DMW provider reports, every identifier under the <c>core_visehub_dmw_*</c> family.
/// </summary>
public sealed class VisehubEntityKey : SmartEnum<VisehubEntityKey>
{
    /// <summary>
    /// The second value sets the order; Relation uses 90 so it comes after the other kinds.
    /// </summary>
    public static readonly VisehubEntityKey Site = new("core_visehub_dmw_site", 1);
    public static readonly VisehubEntityKey SapObject = new("core_visehub_dmw_sap_object", 2);
    public static readonly VisehubEntityKey Field = new("core_visehub_dmw_field", 3);
    public static readonly VisehubEntityKey Relation = new("core_visehub_dmw_relation", 90);
    private VisehubEntityKey(string name, int order) : base(name, order) { }
}
