/*
 * Defines the Tenant entity and its Entity Framework Core mapping to the di.Tenant table. Column
 * names come from the [Column] attributes on the class, while TenantEntityTypeConfiguration sets
 * the table, key and the links to CTenantState and ApplicationVersion through their foreign key
 * properties.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class Tenant
{
    [Column("Tenant_Id")]
    public int TenantId { get; set; }

    [Column("UUID")]
    public Guid Uuid { get; set; }

    /// <summary>
    /// The property is called Identifier but the column is Ident.
    /// </summary>
    [Column("Ident")]
    public string? Identifier { get; set; }

    [Column("Tenant_State_Id")]
    public int TenantStateId { get; set; }

    [Column("Webhook_Url")]
    public string? WebhookUrl { get; set; }

    [Column("Webhook_Token")]
    public string? WebhookToken { get; set; }

    [Column("Application_Version_Id")]
    public int ApplicationVersionId { get; set; }

    [Column("Credential_Key_Migrated")]
    public bool CredentialKeyMigrated { get; set; }

    [Column("Jwk_Set")]
    public string? JwkSet { get; set; }

    [Column("Jwk_Set_Verified_At")]
    public DateTime? JwkSetVerifiedAt { get; set; }

    [Column("Migrated_At")]
    public DateTime? MigratedAt { get; set; }

    [Column("Config_Frozen_At")]
    public DateTime? ConfigFrozenAt { get; set; }

    public CTenantState? TenantState { get; set; }

    public ApplicationVersion? ApplicationVersion { get; set; }

    /// <summary>
    /// Both collections start as empty sets, so a newly constructed Tenant has empty, not null,
    /// collections.
    /// </summary>
    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();

    public ICollection<Connection> Connections { get; set; } = new HashSet<Connection>();
}

public sealed class TenantEntityTypeConfiguration : IEntityTypeConfiguration<Tenant>
{
    public void Configure(EntityTypeBuilder<Tenant> builder)
    {
        builder.ToTable("Tenant", "di");

        builder.HasKey(e => e.TenantId);

        // TenantStateId is a non-nullable int, so Entity Framework Core treats this relationship
        // as required; the same holds for ApplicationVersionId below.
        builder
            .HasOne(e => e.TenantState)
            .WithMany(e => e.Tenants)
            .HasForeignKey(e => e.TenantStateId);

        builder
            .HasOne(e => e.ApplicationVersion)
            .WithMany(e => e.Tenants)
            .HasForeignKey(e => e.ApplicationVersionId);
    }
}
