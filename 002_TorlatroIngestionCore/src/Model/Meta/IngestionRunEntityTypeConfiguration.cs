/*
 * Maps IngestionRun to di.Ingestion keyed by IngestionId, with relationships to its data source,
 * its state and its tenant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionRunEntityTypeConfiguration : IEntityTypeConfiguration<IngestionRun>
{
   public void Configure(EntityTypeBuilder<IngestionRun> builder)
   {
      builder
         .ToTable("Ingestion", "di")
         .HasKey(e => e.IngestionId);

      // DataSourceId is nullable, so EF Core treats this relationship as optional; the state and
      // tenant keys are non-nullable and therefore required.
      builder.HasOne(e => e.DataSource)
         .WithMany(e => e.Ingestions)
         .HasForeignKey(e => e.DataSourceId);

      builder.HasOne(e => e.IngestionState)
         .WithMany(e => e.Ingestions)
         .HasForeignKey(e => e.IngestionStateId);

      builder.HasOne<Tenant>().WithMany().HasForeignKey(e => e.TenantId);
   }
}
