/*
 * Maps the link entity between data source versions and message versions to the
 * di.R_Data_Source_Version_Message_Version table, keyed on both ids, with one required
 * relationship to each side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class DataSourceVersionMessageVersionEntityTypeConfiguration : IEntityTypeConfiguration<RDataSourceVersionMessageVersion>
{
   public void Configure(EntityTypeBuilder<RDataSourceVersionMessageVersion> builder)
   {
      // The composite key lets each version pair appear only once, so a data source version holds
      // at most one link row, and one ProcessingOrder, per message version.
      builder
         .ToTable("R_Data_Source_Version_Message_Version", "di")
         .HasKey(e => new
         {
            e.DataSourceVersionId,
            e.MessageVersionId,
         });

      builder.HasOne( e => e.CDataSourceVersion )
         .WithMany( e => e.RDataSourceVersionMessageVersions )
         .HasForeignKey( e => e.DataSourceVersionId );

      builder.HasOne( e => e.CMessageVersion )
         .WithMany( e => e.RDataSourceVersionMessageVersions )
         .HasForeignKey( e => e.MessageVersionId );
   }
}
