using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// Store engine kind. An ingestion format's compatible store types are linked via R_Ingestion_Format_Store_Type.
/// </summary>
public sealed class CStoreType
{
    /// <summary>
    /// Primary key; Store and RIngestionFormatStoreType rows refer to it.
    /// </summary>
    [Column("Store_Type_Id")]
    public int StoreTypeId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Create DDL for engines that use one; null or empty otherwise.
    /// </summary>
    [Column("Create_Ddl")]
    public string? CreateDdl { get; set; }

    public ICollection<Store> Stores { get; set; } = new HashSet<Store>();

    public ICollection<RIngestionFormatStoreType> IngestionFormatStoreTypes { get; set; } = new HashSet<RIngestionFormatStoreType>();
}

public sealed class CStoreTypeEntityConfiguration : IEntityTypeConfiguration<CStoreType>
{
    public void Configure(EntityTypeBuilder<CStoreType> builder)
    {
        // Key-only mapping; the Stores and format links are configured from their own sides.
        builder.ToTable("C_Store_Type", "di")
            .HasKey(e => e.StoreTypeId);
    }
}
