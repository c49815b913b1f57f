/*
 * Defines TenantKey, a wrapped key with a key version for one tenant, mapped to di.Tenant_Key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class TenantKey
{
    [Column("Tenant_Key_Id")]
    public int TenantKeyId { get; set; }

    [Column("Tenant_Id")]
    public int TenantId { get; set; }

    [Column("Key_Version")]
    public int KeyVersion { get; set; }

    [Column("Wrapped_Key")]
    public string WrappedKey { get; set; } = null!;

    // SYSUTCDATETIME() applied at INSERT.
    [Column("Created")]
    public DateTime Created { get; set; }

    public Tenant? Tenant { get; set; }
}

public sealed class TenantKeyEntityTypeConfiguration : IEntityTypeConfiguration<TenantKey>
{
    public void Configure(EntityTypeBuilder<TenantKey> builder)
    {
        builder.ToTable("Tenant_Key", "di");

        builder.HasKey(e => e.TenantKeyId);

        // WithMany() leaves Tenant without a collection of keys; NoAction stops tenant deletes
        // from cascading to these rows.
        builder
            .HasOne(e => e.Tenant)
            .WithMany()
            .HasForeignKey(e => e.TenantId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.Property(e => e.WrappedKey).HasMaxLength(2000);
        // A Created left at default(DateTime) is omitted from the INSERT so the default applies; a
        // non-default value set in code is written as given.
        builder.Property(e => e.Created)
            .HasDefaultValueSql("SYSUTCDATETIME()")
            .ValueGeneratedOnAdd();
    }
}
