/*
 * Maps one version of a message type to C_Message_Version in schema di: its format, flags for
 * ordering, compression and executability, an ingestion script, and JSON text for fields and
 * options. Each version belongs to one CMessageType and one CMessageFormat through non-nullable
 * foreign keys configured below. Versions are linked to data source versions through
 * RDataSourceVersionMessageVersion rows.
 */
using Torlatro.Ingestion.Core.Model.Meta.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CMessageVersion : VersionEntity
{
    [Column("Message_Version_Id")]
    public int MessageVersionId { get; set; }

    [Column("Message_Type_Id")]
    public int MessageTypeId { get; set; }

    /// <summary>
    /// Version is free text; nothing in this entity parses or compares it.
    /// </summary>
    [Column("Version")]
    public string? Version { get; set; }

    [Column("Message_Format_Id")]
    public int MessageFormatId { get; set; }

    [Column("Is_Ordered")]
    public bool IsOrdered { get; set; }

    [Column("Is_Compressed")]
    public bool IsCompressed { get; set; }

    [Column("Is_Executable")]
    public bool IsExecutable { get; set; }

    [Column("Ingestion_Script")]
    public string? IngestionScript { get; set; }

    /// <summary>
    /// JSON Fields specification
    /// </summary>
    [Column("Fields_JSON")]
    public string? Fields { get; set; }

    /// <summary>
    /// JSON Options specification.
    /// </summary>
    [Column("Options_JSON")]
    public string? Options { get; set; }
    
    /// <summary>
    /// Zero in case of master data. System tenant is not required for the base entities.
    /// </summary>
    [Column("Tenant_Id")]
    public int TenantId { get; set; }

    public CMessageFormat? CMessageFormat { get; set; }

    public CMessageType? CMessageType { get; set; }

    /// <summary>
    /// Join rows to data source versions; no relationship for them is declared in this
    /// configuration.
    /// </summary>
    public ICollection<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions { get; set; } = new HashSet<RDataSourceVersionMessageVersion>();
}

public sealed class CMessageVersionEntityTypeConfiguration : IEntityTypeConfiguration<CMessageVersion>
{
    public void Configure(EntityTypeBuilder<CMessageVersion> builder)
    {
        builder.ToTable("C_Message_Version", "di")
            .HasKey(e => e.MessageVersionId);
        
        // MessageFormatId is a non-nullable int, so EF Core treats this link as required; the same
        // holds for MessageTypeId below.
        builder
            .HasOne(e => e.CMessageFormat)
            .WithMany(e => e.MessageVersions)
            .HasForeignKey(e => e.MessageFormatId);

        // Paired with CMessageType.MessageVersions, so a type's versions and a version's type both
        // use this one relationship.
        builder
            .HasOne(e => e.CMessageType)
            .WithMany(e => e.MessageVersions)
            .HasForeignKey(e => e.MessageTypeId);
    }
}
