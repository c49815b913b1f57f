/*
 * EF Core context for the shared ingestion metadata. It covers tenants and their keys, base types,
 * message formats, types and versions, and data source types and versions with their link to
 * message versions. It also covers providers, connections, data sources, runs, workers, logs,
 * configuration and tokens. Its model is built by scanning this assembly for entity
 * configurations.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Services.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class IngestionGlobalContext : DbContext
{
    public IngestionGlobalContext(DbContextOptions<IngestionGlobalContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The scan applies every entity configuration in the assembly, so a configuration for an
        // entity without a set here still adds that entity to this model.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(IngestionGlobalContext).Assembly);
    }

    public DbSet<Tenant> Tenants => Set<Tenant>();

    public DbSet<TenantKey> TenantKeys => Set<TenantKey>();

    public DbSet<CBaseType> BaseTypes => Set<CBaseType>();

    public DbSet<CMessageFormat> MessageFormats => Set<CMessageFormat>();

    public DbSet<CMessageType> MessageTypes => Set<CMessageType>();

    public DbSet<CMessageVersion> MessageVersions => Set<CMessageVersion>();

    public DbSet<CDataSourceType> DataSourceTypes => Set<CDataSourceType>();

    public DbSet<CDataSourceVersion> DataSourceVersions => Set<CDataSourceVersion>();

    public DbSet<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions => Set<RDataSourceVersionMessageVersion>();

    public DbSet<CProvider> Providers => Set<CProvider>();

    public DbSet<Connection> Connections => Set<Connection>();

    public DbSet<DataSource> DataSources => Set<DataSource>();

    public DbSet<IngestionRun> Ingestions => Set<IngestionRun>();

    public DbSet<Worker> Workers => Set<Worker>();

    public DbSet<IngestionLog> Logs => Set<IngestionLog>();

    public DbSet<BaseConfiguration> BaseConfigurations => Set<BaseConfiguration>();

    public DbSet<EnvConfiguration> EnvConfigurations => Set<EnvConfiguration>();
    
    public DbSet<ApiToken> ApiTokens => Set<ApiToken>();

    public DbSet<AdminToken> AdminTokens => Set<AdminToken>();

    public DbSet<EnrollmentToken> EnrollmentTokens => Set<EnrollmentToken>();
}
