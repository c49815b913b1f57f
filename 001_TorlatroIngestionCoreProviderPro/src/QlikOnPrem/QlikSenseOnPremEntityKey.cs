/*
 * Defines the fixed set of entity keys for a Qlik Sense on-premises source as a SmartEnum. Each
 * value pairs a long name and an integer id, which are handed to the base type, with a compact
 * short name held on the instance.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// List of entity keys specific for a QlikSenseOnPrem source.
/// Short names are used by the platform to generate compact synthetic database names.
/// </summary>
internal sealed class QlikSenseOnPremEntityKey : SmartEnum<QlikSenseOnPremEntityKey>
{
    /// <summary>Compact name used when constructing the synthetic database name.</summary>
    public string ShortName { get; }

    /// <summary>
    /// Private, so the fourteen static fields below are the only instances that can exist;
    /// ShortName is stored here and is not passed to the base.
    /// </summary>
    private QlikSenseOnPremEntityKey(string name, string shortName, int id) : base(name, id) => ShortName = shortName;


    /// <summary>
    /// Ids run 1 to 14 in declaration order with no gaps, each long name starts with
    /// core_qlik_sense_enterprise_, and all fourteen ids and short names are distinct.
    /// </summary>
    public static readonly QlikSenseOnPremEntityKey Stream = new("core_qlik_sense_enterprise_stream", "st", 1);
    public static readonly QlikSenseOnPremEntityKey App = new("core_qlik_sense_enterprise_app", "ap", 2);
    public static readonly QlikSenseOnPremEntityKey Sheet = new("core_qlik_sense_enterprise_sheet", "sh", 3);
    public static readonly QlikSenseOnPremEntityKey Chart = new("core_qlik_sense_enterprise_chart", "ch", 4);
    public static readonly QlikSenseOnPremEntityKey Table = new("core_qlik_sense_enterprise_table", "tb", 5);
    public static readonly QlikSenseOnPremEntityKey TableField = new("core_qlik_sense_enterprise_field", "fl", 6);
    public static readonly QlikSenseOnPremEntityKey DataConnection = new("core_qlik_sense_enterprise_data_connection", "dc", 7);
    public static readonly QlikSenseOnPremEntityKey MasterMeasure = new("core_qlik_sense_enterprise_master_measure", "mm", 8);
    public static readonly QlikSenseOnPremEntityKey MasterDimension = new("core_qlik_sense_enterprise_master_dimension", "md", 9);
    /// <summary>
    /// Variable, Relation and SourceTable use three-letter short names while the rest use two, so
    /// short names are not a fixed width.
    /// </summary>
    public static readonly QlikSenseOnPremEntityKey Variable = new("core_qlik_sense_enterprise_variable", "var", 10);
    public static readonly QlikSenseOnPremEntityKey Bookmark = new("core_qlik_sense_enterprise_bookmark", "bk", 11);
    public static readonly QlikSenseOnPremEntityKey Relation = new("core_qlik_sense_enterprise_relation", "rel", 12);
    public static readonly QlikSenseOnPremEntityKey SourceTable = new("core_qlik_sense_enterprise_source_table", "src", 13);
    public static readonly QlikSenseOnPremEntityKey ScriptSection = new("core_qlik_sense_enterprise_script_section", "ss", 14);
}
