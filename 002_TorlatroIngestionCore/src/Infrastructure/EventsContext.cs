/*
 * EF Core context holding only persisted events, mapped by the single event configuration applied
 * in OnModelCreating and configured through the injected options.
 */
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Torlatro.Ingestion.Core.Model.Events;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class EventsContext : DbContext
{
    public EventsContext(DbContextOptions<EventsContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new PersistedEventConfiguration());
    }

    public DbSet<PersistedEvent> Events => Set<PersistedEvent>();
}
