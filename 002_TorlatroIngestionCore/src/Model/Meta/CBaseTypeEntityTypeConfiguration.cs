/*
 * Maps CBaseType to the di.C_Base_Type table, keyed on BaseTypeId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CBaseTypeEntityTypeConfiguration : IEntityTypeConfiguration<CBaseType> {
    public void Configure(EntityTypeBuilder<CBaseType> entity)
    {
        // Only the table and key are set here, so the MessageTypes link is left to EF conventions.
        entity.ToTable("C_Base_Type", "di")
              .HasKey(e => e.BaseTypeId);
    }
}
