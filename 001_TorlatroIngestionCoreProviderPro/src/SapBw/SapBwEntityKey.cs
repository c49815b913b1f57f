/*
 * Defines the fixed set of SAP BW metadata object kinds as SmartEnum instances. Each one gives the
 * base a prefixed name and an integer key and keeps a separate ShortName code. Because the
 * constructor is private, the static fields here are the only instances. Keys run 1 through 20 in
 * order, with Dependencies set apart at 99.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
/// Object key types for SAP BW metadata extraction.
/// </summary>
public sealed class SapBwEntityKey : SmartEnum<SapBwEntityKey> {
    /// <summary>
    /// Stored only on this class, since the base constructor receives only name and key.
    /// </summary>
    public string ShortName { get; }

    private SapBwEntityKey(string name, string shortName, int key) : base(name, key) {
        ShortName = shortName;
    }

    /// <summary>
    /// Each name is core_sap_bw_ plus a snake_case kind, and ShortName is an unrelated code. For
    /// example, Query is named core_sap_bw_query but its ShortName is bex.
    /// </summary>
    public static readonly SapBwEntityKey InfoArea = new("core_sap_bw_infoarea", "ia", 1);
    public static readonly SapBwEntityKey InfoCube = new("core_sap_bw_infocube", "cube", 2);
    public static readonly SapBwEntityKey Adso = new("core_sap_bw_adso", "adso", 3);
    public static readonly SapBwEntityKey Composite = new("core_sap_bw_composite", "hcpr", 4);
    public static readonly SapBwEntityKey InfoObject = new("core_sap_bw_infoobject", "iobj", 5);
    public static readonly SapBwEntityKey Field = new("core_sap_bw_field", "fld", 6);
    public static readonly SapBwEntityKey DataSource = new("core_sap_bw_datasource", "dsrc", 7);
    public static readonly SapBwEntityKey Transformation = new("core_sap_bw_transformation", "tran", 8);
    public static readonly SapBwEntityKey Dtp = new("core_sap_bw_dtp", "dtp", 9);
    public static readonly SapBwEntityKey Query = new("core_sap_bw_query", "bex", 10);
    public static readonly SapBwEntityKey QueryField = new("core_sap_bw_query_field", "qfld", 11);
    public static readonly SapBwEntityKey QueryFilter = new("core_sap_bw_query_filter", "qflt", 12);
    public static readonly SapBwEntityKey SourceSystem = new("core_sap_bw_source_system", "lsys", 13);
    public static readonly SapBwEntityKey InfoSource = new("core_sap_bw_infosource", "trcs", 14);
    public static readonly SapBwEntityKey OpenHub = new("core_sap_bw_open_hub", "dest", 15);
    public static readonly SapBwEntityKey OpenOdsView = new("core_sap_bw_open_ods_view", "fbpa", 16);
    public static readonly SapBwEntityKey CalcKeyFigure = new("core_sap_bw_calc_key_figure", "ckf", 17);
    public static readonly SapBwEntityKey RestrictedKeyFigure = new("core_sap_bw_restricted_key_figure", "rkf", 18);
    public static readonly SapBwEntityKey QueryVariable = new("core_sap_bw_query_variable", "qvar", 19);
    public static readonly SapBwEntityKey ProcessChain = new("core_sap_bw_process_chain", "pchain", 20);
    /// <summary>
    /// Key 99 leaves a gap after 20, and its ShortName repeats the full kind word instead of an
    /// abbreviation.
    /// </summary>
    public static readonly SapBwEntityKey Dependencies = new("core_sap_bw_dependencies", "dependencies", 99);
}
