/*
 * Maps CDataSourceVersion to the di.C_Data_Source_Version table, keyed on DataSourceVersionId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CDataSourceVersionTypeEntityTypeConfiguration : IEntityTypeConfiguration<CDataSourceVersion> {
    public void Configure(EntityTypeBuilder<CDataSourceVersion> builder)
    {
        builder.ToTable("C_Data_Source_Version", "di")
            .HasKey(e => e.DataSourceVersionId);

        // Ties each version to one data source type through DataSourceTypeId and fills
        // CDataSourceType.DataSourceVersions from the same key.
        builder.HasOne(e => e.DataSourceType)
               .WithMany(e => e.DataSourceVersions)
               .HasForeignKey(e => e.DataSourceTypeId);
    }
}
