/*
 * Maps ApiToken to the sec.Api_Token table, keyed on Id, and ties each token to its tenant.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Token;

public sealed class ApiTokenEntityTypeConfiguration : IEntityTypeConfiguration<ApiToken> {
    public void Configure(EntityTypeBuilder<ApiToken> entity)
    {
        entity.HasKey(x => x.Id);
        entity.ToTable("Api_Token", "sec");

        // WithMany() is called without an argument, so Tenant keeps no token collection. Tokens
        // are reached from this side or by querying TenantId.
        entity.HasOne(e => e.Tenant).WithMany().HasForeignKey(e => e.TenantId);
    }
}
