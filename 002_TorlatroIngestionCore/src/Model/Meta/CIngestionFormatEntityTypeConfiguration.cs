/*
 * Maps CIngestionFormat to the di.C_Ingestion_Format table, keyed on IngestionFormatId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CIngestionFormatEntityTypeConfiguration : IEntityTypeConfiguration<CIngestionFormat> {
    public void Configure(EntityTypeBuilder<CIngestionFormat> builder)
    {
        // Only the table and key are set here, so both collections on CIngestionFormat are left to
        // EF conventions.
        builder.ToTable("C_Ingestion_Format", "di")
               .HasKey(e => e.IngestionFormatId);
    }
}
