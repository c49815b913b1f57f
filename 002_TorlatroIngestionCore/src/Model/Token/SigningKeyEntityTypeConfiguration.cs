/*
 * Maps SigningKey to the sec.Signing_Key table, keyed on Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Token;

public sealed class SigningKeyEntityTypeConfiguration : IEntityTypeConfiguration<SigningKey> {
    public void Configure(EntityTypeBuilder<SigningKey> entity)
    {
        // No defaults are set here, so Added is inserted as whatever the entity holds, unlike
        // AdminToken.Created, which the database fills.
        entity.HasKey(x => x.Id);
        entity.ToTable("Signing_Key", "sec");
    }
}
