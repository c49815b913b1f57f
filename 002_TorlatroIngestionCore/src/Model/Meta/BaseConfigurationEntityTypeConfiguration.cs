/*
 * Maps BaseConfiguration to di.Base_Configuration and wires its two foreign keys, TenantId and
 * VersionId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class BaseConfigurationEntityTypeConfiguration : IEntityTypeConfiguration<BaseConfiguration> {
    public void Configure(EntityTypeBuilder<BaseConfiguration> builder)
    {
        builder.ToTable("Base_Configuration", "di")
               .HasKey(e => e.BaseConfigurationId);

        // WithMany() is called without an argument, so Tenant and MetaVersion keep no collection
        // of configurations and the link is navigable only from this side.
        builder.HasOne(e => e.Tenant).WithMany().HasForeignKey(e => e.TenantId);
        builder.HasOne(e => e.Version).WithMany().HasForeignKey(e => e.VersionId);
    }
}
