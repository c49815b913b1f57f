/*
 * Maps the message format lookup table in schema di, an integer key and an enum key string, and
 * exposes the message versions that use each format.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CMessageFormat
{
    [Column("Message_Format_Id")]
    public int MessageFormatId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Inverse side of the link that CMessageVersionEntityTypeConfiguration declares through
    /// CMessageVersion.MessageFormatId.
    /// </summary>
    public ICollection<CMessageVersion> MessageVersions { get; set; } = new HashSet<CMessageVersion>();
}

public sealed class CMessageFormatEntityTypeConfiguration : IEntityTypeConfiguration<CMessageFormat>
{
    public void Configure(EntityTypeBuilder<CMessageFormat> builder)
    {
        builder.ToTable("C_Message_Format", "di")
            .HasKey(e => e.MessageFormatId);
    }
}
