/*
 * Maps RDataSourceStore to di.R_Data_Source_Store with a composite key of both ids and a required
 * relationship to each side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RDataSourceStoreEntityTypeConfiguration : IEntityTypeConfiguration<RDataSourceStore>
{
   public void Configure(EntityTypeBuilder<RDataSourceStore> builder)
   {
      builder
         .ToTable("R_Data_Source_Store", "di")
         .HasKey(e => new
         {
            e.DataSourceId,
            e.StoreId,
         });

      builder.HasOne( e => e.DataSource )
         .WithMany( e => e.RDataSourceStores )
         .HasForeignKey( e => e.DataSourceId );

      // Store names its collection DataSourceStores while DataSource uses RDataSourceStores; each
      // WithMany must name the matching property.
      builder.HasOne( e => e.Store )
         .WithMany( e => e.DataSourceStores )
         .HasForeignKey( e => e.StoreId );
   }
}
