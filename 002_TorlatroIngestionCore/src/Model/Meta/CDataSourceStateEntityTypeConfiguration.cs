/*
 * Maps CDataSourceState to the di.C_Data_Source_State table, keyed on DataSourceStateId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CDataSourceStateEntityTypeConfiguration : IEntityTypeConfiguration<CDataSourceState> {
    public void Configure(EntityTypeBuilder<CDataSourceState> builder)
    {
        // Only the table and key are set here, so the DataSources relation is left to EF
        // conventions.
        builder.ToTable("C_Data_Source_State", "di")
               .HasKey(e => e.DataSourceStateId);
    }
}
