/*
 * Maps ApplicationVersion to the Application_Version table, keyed on ApplicationVersionId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class ApplicationVersionTypeConfiguration : IEntityTypeConfiguration<ApplicationVersion> {
    public void Configure(EntityTypeBuilder<ApplicationVersion> builder)
    {
        // No schema is given, so this table falls in the model's default schema, unlike the di
        // tables beside it.
        builder.ToTable("Application_Version")
               .HasKey(e => e.ApplicationVersionId);
    }
}
