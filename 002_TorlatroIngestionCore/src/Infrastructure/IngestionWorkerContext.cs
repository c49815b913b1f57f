/*
 * EF Core context over ingestion runs with their events and statistics, plus node and edge data.
 * It is built either from a raw connection string or from injected options. The string constructor
 * leaves the options unconfigured, so OnConfiguring sets up SQL Server from that string. When
 * options are injected, that step is skipped.
 */
using Torlatro.Ingestion.Core.Configuration;
using Torlatro.Ingestion.Core.Model.Data;
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class IngestionWorkerContext : DbContext
{
    private readonly string _connectionString;

    public IngestionWorkerContext(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IngestionWorkerContext(DbContextOptions<IngestionWorkerContext> options) : base(options)
    {
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // IsConfigured is true when options came through the second constructor; in that case the
        // stored string stays null and is never read.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.ConfigureSqlServer(_connectionString, false);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(IngestionWorkerContext).Assembly);
    }

    public DbSet<IngestionRun> Ingestions => Set<IngestionRun>();

    public DbSet<IngestionEvent> IngestionEvents => Set<IngestionEvent>();  
    
    public DbSet<IngestionStatistics> IngestionStatistics => Set<IngestionStatistics>();  
    
    public DbSet<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions => Set<RDataSourceVersionMessageVersion>();

    private DbSet<IngestionNodeData> IngestionNodes => Set<IngestionNodeData>();

    private DbSet<IngestionEdgeData> IngestionEdges => Set<IngestionEdgeData>();
}
