/*
 * Maps IngestionEvent to di.Ingestion_Event with IngestionEventId as key, and ties each event to
 * its run through IngestionId and to its type through IngestionEventTypeId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionEventEntityTypeConfiguration : IEntityTypeConfiguration<IngestionEvent>
{
   public void Configure(EntityTypeBuilder<IngestionEvent> builder)
   {
      builder
         .ToTable("Ingestion_Event", "di")
         .HasKey(e => e.IngestionEventId);

      // The navigation is named IngestionRun while the key property is IngestionId, so the foreign
      // key is named here rather than left to convention.
      builder.HasOne(e => e.IngestionRun)
         .WithMany(e => e.IngestionEvents)
         .HasForeignKey(e => e.IngestionId);

      builder.HasOne(e => e.IngestionEventType)
         .WithMany(e => e.IngestionEvents)
         .HasForeignKey(e => e.IngestionEventTypeId);

   }
}
