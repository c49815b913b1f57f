/*
 * Maps IngestionStatistics to di.Ingestion_Statistics keyed by IngestionStatisticsId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionStatisticsEntityTypeConfiguration : IEntityTypeConfiguration<IngestionStatistics>
{
   public void Configure(EntityTypeBuilder<IngestionStatistics> builder)
   {
      builder
         .ToTable("Ingestion_Statistics", "di")
         .HasKey(e => e.IngestionStatisticsId);

      // WithMany() with no argument makes a one-to-many link with no collection on IngestionRun,
      // so statistics are reached only from this side.
      builder.HasOne(e => e.IngestionRun)
         .WithMany()
         .HasForeignKey(e => e.IngestionId);
   }
}
