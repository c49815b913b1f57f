/*
 * Maps IngestionEventType to di.C_Ingestion_Event_Type keyed by IngestionEventTypeId; its link to
 * events is configured from the event side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionEventTypeEntityTypeConfiguration : IEntityTypeConfiguration<IngestionEventType>
{
   public void Configure(EntityTypeBuilder<IngestionEventType> builder)
   {
      builder
         .ToTable("C_Ingestion_Event_Type", "di")
         .HasKey(e => e.IngestionEventTypeId);
   }
}
