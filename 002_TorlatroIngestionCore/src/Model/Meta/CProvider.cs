/*
 * Maps a provider row to C_Provider in schema di: an enum key, the ingestion type it belongs to,
 * global options JSON and a deleted flag. The configuration ties each provider to one
 * CIngestionType through IngestionTypeId, while Connection and CDataSourceType rows refer back to
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CProvider
{
    [Column("Provider_Id")]
    public int ProviderId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    [Column("Ingestion_Type_Id")]
    public int IngestionTypeId { get; set; }

    /// <summary>
    /// JSON with provider global options common for all data sources.
    /// </summary>
    [Column("Options_JSON")]
    public string? OptionsJson { get; set; }
    
    [Column("Is_Deleted")]
    public bool IsDeleted { get; set; }

    public CIngestionType? CIngestionType { get; set; }
    
    public ICollection<CDataSourceType> DataSourceTypes { get; set; } = new HashSet<CDataSourceType>();

    public ICollection<Connection> Connections { get; set; } = new HashSet<Connection>();
}

public sealed class CProviderEntityTypeConfiguration : IEntityTypeConfiguration<CProvider>
{
    public void Configure(EntityTypeBuilder<CProvider> builder)
    {
        builder.ToTable("C_Provider", "di")
            .HasKey(e => e.ProviderId);

        // IngestionTypeId is a non-nullable int, which makes this a required link;
        // CIngestionType.Providers is its inverse.
        builder
            .HasOne(e => e.CIngestionType)
            .WithMany(e => e.Providers)
            .HasForeignKey(e => e.IngestionTypeId);
    }
}
