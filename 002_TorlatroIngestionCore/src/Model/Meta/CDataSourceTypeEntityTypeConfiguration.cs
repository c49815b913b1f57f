/*
 * Maps CDataSourceType to the di.C_Data_Source_Type table and links each data source type to its
 * provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CDataSourceTypeEntityTypeConfiguration : IEntityTypeConfiguration<CDataSourceType> {
    public void Configure(EntityTypeBuilder<CDataSourceType> builder)
    {
        builder.ToTable("C_Data_Source_Type", "di")
            .HasKey(e => e.DataSourceTypeId);

        // ProviderId is a non-nullable int, so the relationship is required even though the
        // CProvider navigation is declared nullable. WithMany fills CProvider.DataSourceTypes from
        // the same key.
        builder.HasOne(e => e.CProvider)
               .WithMany(e => e.DataSourceTypes)
               .HasForeignKey(e => e.ProviderId);
    }
}
