/*
 * Holds the row types built after raw Tableau data is processed. Relation joins two entity keys
 * under a relation name, such as UsedIn or HasDataSource. Non-unique keys must go through
 * TransformKeys before ToRow or GetUniqueKey is called; until then both ends are null.
 * TableauEntityKey lists the Tableau entity types, each with a short alias and a sequential id.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

public sealed class Relation(RelationKey fromKey, RelationKey toKey, string name) : IRowable
{
    public const string UsedIn = "core_used_in";
    public const string HasDataSource = "core_hasDataSource";

    private readonly RelationKey _fromKey = fromKey;
    private readonly RelationKey _toKey = toKey;
    private readonly string _name = name;

    private string? _uniqueFromKey;
    private string? _uniqueToKey;

    /// <summary>
    /// A non-unique key that is missing from the map stays null after TransformKeys, so this is
    /// false for that relation.
    /// </summary>
    public bool IsTransformed => _uniqueFromKey != null && _uniqueToKey != null;

    /// <summary>
    /// Settable and starts empty; nothing in this class fills it from GetUniqueKey.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;

    /// <summary>
    /// Resolves both ends against the same map and returns the instance for chaining. Calling it
    /// again overwrites the earlier results.
    /// </summary>
    public Relation TransformKeys(Dictionary<string, string> fieldIdMap)
    {
        _uniqueFromKey = GetKey(_fromKey, fieldIdMap);
        _uniqueToKey = GetKey(_toKey, fieldIdMap);
        return this;
    }

    /// <summary>
    /// Column order is from, name, to, which matches the order in GetUniqueKey.
    /// </summary>
    public object[] ToRow() =>
    [
        _uniqueFromKey,
        _name,
        _uniqueToKey,
    ];

    /// <summary>
    /// For from "a", name UsedIn and to "b", this gives "a-core_used_in-b". A null end renders as
    /// empty text, as in "-core_used_in-b".
    /// </summary>
    public string GetUniqueKey() => $"{_uniqueFromKey}-{_name}-{_uniqueToKey}";

    /// <summary>
    /// A unique key is used as given. Any other key is looked up in the map, and a missing entry
    /// yields null.
    /// </summary>
    private static string? GetKey(RelationKey relationKey, Dictionary<string, string> fieldIdMap) =>
        relationKey.IsUnique ? relationKey.Key : fieldIdMap.GetValueOrDefault(relationKey.Key);
}

/// <summary>
/// isUnique defaults to false, so a key is resolved through the field id map unless the caller
/// marks it unique.
/// </summary>
public sealed class RelationKey(string key, bool isUnique = false)
{
    public bool IsUnique { get; } = isUnique;
    public string Key { get; } = key;
}

/// <summary>
/// Tableau entity types with their resource names and a short alias in <see cref="ShortName"/>.
/// </summary>
internal sealed class TableauEntityKey : SmartEnum<TableauEntityKey>
{
    public string ShortName { get; }

    /// <summary>
    /// Each instance takes the current counter value, then the counter is incremented.
    /// </summary>
    private TableauEntityKey(string name, string shortName) : base(name, _id++) =>
        ShortName = shortName;

    /// <summary>
    /// Must stay declared above the instance fields. Static initializers run in textual order, so a
    /// later declaration would reset the counter to 1 after the ids were handed out.
    /// </summary>
    private static int _id = 1;

    /// <summary>
    /// Ids follow declaration order: Server gets 1, Site 2, and so on up to TableColumn 19.
    /// Reordering these lines changes every later id.
    /// </summary>
    public static readonly TableauEntityKey Server                      = new("core_tableau_server", "sr");
    public static readonly TableauEntityKey Site                        = new("core_tableau_site", "s");
    public static readonly TableauEntityKey Project                     = new("core_tableau_project", "p");
    public static readonly TableauEntityKey Workbook                    = new("core_tableau_workbook", "wb");
    public static readonly TableauEntityKey Worksheet                   = new("core_tableau_worksheet", "ws");
    public static readonly TableauEntityKey Dashboard                   = new("core_tableau_dashboard", "d");
    public static readonly TableauEntityKey EmbeddedDataSource          = new("core_tableau_embedded_datasource", "ed");
    public static readonly TableauEntityKey EmbeddedDataSourceField     = new("core_tableau_embedded_datasource_datafield", "edd");
    public static readonly TableauEntityKey EmbeddedDataSourceTable     = new("core_tableau_embedded_datasource_table", "edt");
    public static readonly TableauEntityKey EmbeddedDatasourceTableField = new("core_tableau_embedded_datasource_table_datafield", "edtd");
    public static readonly TableauEntityKey PublishedDataSource         = new("core_tableau_published_datasource", "pd");
    public static readonly TableauEntityKey PublishedDataSourceField    = new("core_tableau_published_datasource_datafield", "pdd");
    public static readonly TableauEntityKey PublishedDataSourceTable    = new("core_tableau_published_datasource_table", "pdt");
    public static readonly TableauEntityKey PublishedDatasourceTableField = new("core_tableau_published_datasource_table_datafield", "pdtd");
    public static readonly TableauEntityKey Relation                    = new("core_tableau_relations", "rel");
    public static readonly TableauEntityKey Database                    = new("database", "db");
    public static readonly TableauEntityKey User                        = new("user", "u");
    public static readonly TableauEntityKey Table                       = new("table", "t");
    public static readonly TableauEntityKey TableColumn                 = new("table_column", "c");
}
