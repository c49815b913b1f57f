/*
 * Configures the Store entity: table di.Store keyed by StoreId, with each store tied to its store
 * type through StoreTypeId, which is required because the key is non-nullable.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class StoreTypeEntityConfiguration : IEntityTypeConfiguration<Store>
{
   public void Configure(EntityTypeBuilder<Store> builder)
   {
      builder
         .ToTable("Store", "di")
         .HasKey(e => e.StoreId);

      builder.HasOne( e => e.StoreType )
         .WithMany( e => e.Stores )
         .HasForeignKey( e => e.StoreTypeId );
   }
}
