namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

// Where the Data Lineage API is asked.
internal enum GoogleBigQueryRegionMode
{
    // One configured region for the whole connection.
    Single,

    /// <summary>
    /// A configured set of regions, each asked in turn.
    /// </summary>
    List,

    // The regions to ask are discovered rather than configured.
    Auto
}
