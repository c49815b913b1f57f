/*
 * Tenant-owned entity holding a configuration text tied to one tenant and one version.
 * BaseConfigurationEntityTypeConfiguration wires its Tenant and MetaVersion navigations.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class BaseConfiguration : ITenantOwned {
    [Column("Base_Configuration_Id")] public int BaseConfigurationId { get; set; }

    [Column("Tenant_Id")] public int TenantId { get; set; }

    [Column("Version_Id")] public int VersionId { get; set; }

    
    /// <summary>
    /// Nullable, so a row may exist without any configuration text.
    /// </summary>
    [Column("Configuration")] public string? Configuration { get; set; }

    public Tenant Tenant { get; set; } = null!;
    public MetaVersion Version { get; set; } = null!;
}
