/*
 * Maps the ingestion type lookup table in schema di, an integer key and an enum key string, and
 * exposes the providers of each type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CIngestionType
{
    [Column("Ingestion_Type_Id")]
    public int IngestionTypeId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Inverse side of the relationship that CProviderEntityTypeConfiguration declares through
    /// CProvider.IngestionTypeId.
    /// </summary>
    public ICollection<CProvider> Providers { get; set; } = new HashSet<CProvider>();
}

public sealed class IngestionTypeEntityTypeConfiguration : IEntityTypeConfiguration<CIngestionType>
{
    public void Configure(EntityTypeBuilder<CIngestionType> builder)
    {
        builder.ToTable("C_Ingestion_Type", "di")
            .HasKey(e => e.IngestionTypeId);
    }
}
