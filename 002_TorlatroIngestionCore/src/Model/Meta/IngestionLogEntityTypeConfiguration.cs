/*
 * Maps IngestionLog to di.Ingestion_Log, linking each entry to its run and to a tenant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionLogEntityTypeConfiguration : IEntityTypeConfiguration<IngestionLog>
{
   public void Configure(EntityTypeBuilder<IngestionLog> entity)
   {
      entity.HasKey(x => x.IngestionLogId);
      entity.ToTable("Ingestion_Log", "di");

      entity.HasOne(e => e.Ingestion)
         .WithMany(e => e.IngestionLogs)
         .HasForeignKey(e => e.IngestionId);

      // Tenant has no navigation on either side, so this declares only the TenantId foreign key in
      // the model.
      entity.HasOne<Tenant>().WithMany().HasForeignKey(e => e.TenantId);
   }
}
