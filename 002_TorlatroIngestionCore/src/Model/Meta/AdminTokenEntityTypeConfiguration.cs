/*
 * Maps AdminToken to the Admin_Token table in the di schema, keyed on AdminTokenId. It caps the
 * string column lengths and gives Created a database default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class AdminTokenEntityTypeConfiguration : IEntityTypeConfiguration<AdminToken> {
    public void Configure(EntityTypeBuilder<AdminToken> builder)
    {
        builder.ToTable("Admin_Token", "di")
               .HasKey(e => e.AdminTokenId);

        builder.Property(e => e.TokenHash).HasMaxLength(128);
        builder.Property(e => e.Name).HasMaxLength(200);
        builder.Property(e => e.Description).HasMaxLength(200);
        // EF leaves Created out of the insert while it still holds default(DateTime), so the
        // database fills it with SYSUTCDATETIME(), which is a UTC time.
        builder.Property(e => e.Created).HasDefaultValueSql("SYSUTCDATETIME()").ValueGeneratedOnAdd();
    }
}
