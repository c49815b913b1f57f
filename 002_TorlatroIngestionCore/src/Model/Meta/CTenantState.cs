/*
 * Maps the tenant state lookup table in schema di, an integer key and an enum key string, and
 * exposes the tenants in each state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CTenantState
{
    [Column("Tenant_State_Id")]
    public int TenantStateId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Inverse navigation for Tenant rows; no foreign key for it is declared in this configuration.
    /// </summary>
    public ICollection<Tenant> Tenants { get; set; } = new HashSet<Tenant>();
}

public sealed class CTenantStateEntityTypeConfiguration : IEntityTypeConfiguration<CTenantState>
{
    public void Configure(EntityTypeBuilder<CTenantState> builder)
    {
        builder.ToTable("C_Tenant_State", "di")
            .HasKey(e => e.TenantStateId);
    }
}
