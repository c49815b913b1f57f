/*
 * EF Core context that exposes only the environment configuration set, mapped by one explicitly
 * applied entity configuration rather than an assembly scan.
 */
using Torlatro.Ingestion.Core.Services.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class EnvironmentConfigurationContext : DbContext
{
    public EnvironmentConfigurationContext(DbContextOptions<EnvironmentConfigurationContext> options) : base(options)
    {
    }

    public DbSet<EnvConfiguration> EnvConfiguration => Set<EnvConfiguration>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new EnvConfigurationEntityTypeConfiguration());
    }
}
