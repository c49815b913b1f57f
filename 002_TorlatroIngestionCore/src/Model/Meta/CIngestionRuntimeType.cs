/*
 * Maps the lookup table of ingestion runtime types in schema di to an EF Core entity, with each
 * column named by attribute. The configuration class sets only the table and the primary key;
 * DataSource rows refer to a runtime type through their own RuntimeTypeId mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// Which ingestion lifecycle a DataSource row runs, e.g. batch or pull.
/// </summary>
public sealed class CIngestionRuntimeType
{
    [Column("Ingestion_Runtime_Type_Id")]
    public int IngestionRuntimeTypeId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    [Column("Name_Key")]
    public string? NameKey { get; set; }

    [Column("Description_Key")]
    public string? DescriptionKey { get; set; }

    /// <summary>
    /// Starts as an empty set, so a newly constructed instance never returns null here before EF
    /// Core fills the collection.
    /// </summary>
    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();
}

public sealed class CIngestionRuntimeTypeEntityTypeConfiguration : IEntityTypeConfiguration<CIngestionRuntimeType>
{
    public void Configure(EntityTypeBuilder<CIngestionRuntimeType> builder)
    {
        builder.ToTable("C_Ingestion_Runtime_Type", "di")
            .HasKey(e => e.IngestionRuntimeTypeId);
    }
}
