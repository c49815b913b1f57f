/*
 * Maps the PersistedEvent class onto the ev.Persisted_Event table for Entity Framework Core, keyed
 * by EventId, giving its multi-word properties underscore-separated column names.
 */
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Events;

public sealed class PersistedEventConfiguration : IEntityTypeConfiguration<PersistedEvent>
{
    public void Configure(EntityTypeBuilder<PersistedEvent> builder)
    {
        builder.HasKey(e => e.EventId);

        builder.ToTable("Persisted_Event", "ev");

        builder
            .Property(e => e.EventId)
            .HasColumnName("Event_Id");

        builder
            .Property(e => e.EventType)
            .HasColumnName("Event_Type");

        builder
            .Property(e => e.JsonData)
            .HasColumnName("Json_Data");

        builder
            .Property(e => e.StreamName)
            .HasColumnName("Stream_Name");

        // nameof yields "TimeStamp", so the column keeps the property's own name and follows it if
        // the property is renamed.
        builder
            .Property(e => e.TimeStamp)
            .HasColumnName(nameof(PersistedEvent.TimeStamp));
    }
}
