/*
 * Mutable summary of one ingestion run: its tenant and data source, load type, validity time,
 * offset and message totals, node and edge change counts per action, and where the nodes and edges
 * are stored.
 */
using System;

namespace Torlatro.Ingestion.Core.Model.DataSource;

public sealed class IngestionMetadata
{
    /// <summary>
    /// The UUIDs are kept as strings rather than Guids, so nothing here checks their format.
    /// </summary>
    public string TenantUuid { get; set; }
    public string DataSourceUuid { get; set; }

    public string DataSourceVersion { get; set; }
    public string DataSourceType { get; set; }

    public string Provider { get; set; }
    public int IngestionId { get; set; }

    public string LoadType { get; set; }

    public DateTime DataValidAsOf { get; set; }

    /// <summary>
    /// Every count is a plain settable int, and no member derives one count from another, so
    /// whoever fills the object must keep the totals consistent.
    /// </summary>
    public int TotalOffsets { get; set; }

    // TOTALS (aggregated over all actions)
    public int TotalMessages { get; set; }
    public int TotalChanges { get; set; }

    // Change counts
    public int NodesChanged { get; set; }
    public int EdgesChanged { get; set; }

    // Node stats
    public int NodesInserted { get; set; }
    public int NodesUpdated { get; set; }
    public int NodesDeleted { get; set; }

    // Edge stats
    public int EdgesInserted { get; set; }
    public int EdgesUpdated { get; set; }
    public int EdgesDeleted { get; set; }
    
    public StoreMetadata Store { get; set; }
    
    /// <summary>
    /// Names the store type and the tables that hold the run's nodes and edges.
    /// </summary>
    public sealed class StoreMetadata
    {
        public string Type { get; set; }
        
        public string NodesTable { get; set; }
        
        public string EdgesTable { get; set; }
    }
}
