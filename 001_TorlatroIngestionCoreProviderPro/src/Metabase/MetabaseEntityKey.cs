/*
 * Defines a closed set of entity kinds, each a static instance that carries a full name, a short
 * name and an integer key. Because the constructor is private, the thirteen static fields are the
 * only instances that can exist. The full name and key are passed to the SmartEnum base, while the
 * short name is kept on this type.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public class MetabaseEntityKey : SmartEnum<MetabaseEntityKey>
{
    /// <summary>
    /// The short name is the full name without its core_metabase_ prefix; for example,
    /// core_metabase_dashboard_card gives dashboard_card.
    /// </summary>
    public string ShortName { get; }

    /// <summary>
    /// The name and key go to the base type, and the short name is stored only here.
    /// </summary>
    private MetabaseEntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }

    /// <summary>
    /// The keys run from 1 to 13 with no gaps or repeats, so a new entry needs a fresh key and the
    /// same pair of name forms.
    /// </summary>
    public static readonly MetabaseEntityKey Database           = new("core_metabase_database"            , "database"           , 1);
    public static readonly MetabaseEntityKey Collection         = new("core_metabase_collection"          , "collection"         , 2);
    public static readonly MetabaseEntityKey Table              = new("core_metabase_table"               , "table"              , 3);
    public static readonly MetabaseEntityKey Field              = new("core_metabase_field"               , "field"              , 4);
    public static readonly MetabaseEntityKey DashboardCard      = new("core_metabase_dashboard_card"      , "dashboard_card"     , 5);
    public static readonly MetabaseEntityKey CollectionCard     = new("core_metabase_collection_card"     , "collection_card"    , 6);
    public static readonly MetabaseEntityKey Metric             = new("core_metabase_metric"              , "metric"             , 7);
    public static readonly MetabaseEntityKey Model              = new("core_metabase_model"               , "model"              , 8);
    public static readonly MetabaseEntityKey Dashboard          = new("core_metabase_dashboard"           , "dashboard"          , 9);
    public static readonly MetabaseEntityKey User               = new("core_metabase_user"                , "user"               , 10);
    public static readonly MetabaseEntityKey Relation           = new("core_metabase_relation"            , "relation"           , 11);
    public static readonly MetabaseEntityKey PersonalCollection = new("core_metabase_personal_collection" , "personal_collection", 12);
    public static readonly MetabaseEntityKey CardColumn         = new("core_metabase_card_column"         , "card_column"        , 13);
}
