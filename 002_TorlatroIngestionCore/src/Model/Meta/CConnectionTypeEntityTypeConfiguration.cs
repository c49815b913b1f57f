/*
 * Maps CConnectionType to the di.C_Connection_Type table, keyed on ConnectionTypeId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CConnectionTypeEntityTypeConfiguration : IEntityTypeConfiguration<CConnectionType> {
    public void Configure(EntityTypeBuilder<CConnectionType> builder)
    {
        // Only the table and key are set here, so the Connections relation is left to EF
        // conventions.
        builder.ToTable("C_Connection_Type", "di")
               .HasKey(e => e.ConnectionTypeId);
    }
}
