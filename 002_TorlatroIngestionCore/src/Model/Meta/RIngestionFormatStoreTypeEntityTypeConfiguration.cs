/*
 * Maps RIngestionFormatStoreType to di.R_Ingestion_Format_Store_Type with a composite key of
 * format and store type ids and a required relationship to each.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RIngestionFormatStoreTypeEntityTypeConfiguration : IEntityTypeConfiguration<RIngestionFormatStoreType>
{
   public void Configure(EntityTypeBuilder<RIngestionFormatStoreType> builder)
   {
      // Because both ids form the key, a given format and store type can be paired only once.
      builder
         .ToTable("R_Ingestion_Format_Store_Type", "di")
         .HasKey(e => new
         {
            e.IngestionFormatId,
            e.StoreTypeId,
         });

      builder.HasOne( e => e.IngestionFormat )
         .WithMany( e => e.IngestionFormatStoreTypes )
         .HasForeignKey( e => e.IngestionFormatId );

      builder.HasOne( e => e.StoreType )
         .WithMany( e => e.IngestionFormatStoreTypes )
         .HasForeignKey( e => e.StoreTypeId );
   }
}
