/*
 * Maps CConnectionState to the di.C_Connection_State table, keyed on ConnectionStateId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CConnectionStateEntityTypeConfiguration : IEntityTypeConfiguration<CConnectionState> {
    public void Configure(EntityTypeBuilder<CConnectionState> builder)
    {
        // Only the table and key are set here, so the Connections relation is left to EF
        // conventions.
        builder.ToTable("C_Connection_State", "di")
               .HasKey(e => e.ConnectionStateId);
    }
}
