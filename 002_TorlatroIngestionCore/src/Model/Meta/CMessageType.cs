/*
 * Maps a message type row, with its enum key, abbreviation, graph element type, optional base type
 * and tenant, to table C_Message_Type in schema di. It derives from VersionEntity. The
 * configuration links each type to at most one CBaseType, and CMessageVersion rows point back
 * through MessageVersions.
 */
using Torlatro.Ingestion.Core.Model.Meta.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CMessageType : VersionEntity
{
    [Column("Message_Type_Id")]
    public int MessageTypeId { get; set; }
    
    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    [Column("Abbreviation")]
    public string? Abbreviation { get; set; }

    [Column("Graph_Element_Type")]
    public string? GraphElementType { get; set; }

    [Column("Base_Type_Id")]
    public int? BaseTypeId { get; set; }

    /// <summary>
    /// Defaults to 0 on a new instance; the matching column on CMessageVersion documents zero as
    /// master data.
    /// </summary>
    [Column("Tenant_Id")]
    public int TenantId { get; set; } = 0;
    
    public CBaseType? BaseType { get; set; }
    
    public ICollection<CMessageVersion> MessageVersions { get; set; } = new HashSet<CMessageVersion>();
    
    public ICollection<RDataSourceTypeMessageType> DataSourceTypeMessageTypes { get; set; } = new HashSet<RDataSourceTypeMessageType>();
}

public sealed class CMessageTypeEntityTypeConfiguration : IEntityTypeConfiguration<CMessageType>
{
    public void Configure(EntityTypeBuilder<CMessageType> builder)
    {
        builder.ToTable("C_Message_Type", "di")
            .HasKey(e => e.MessageTypeId);
        
        // BaseTypeId is nullable, so EF Core treats this link as optional: a type with a null
        // BaseTypeId has no base type, and CBaseType.MessageTypes lists the types that point to
        // it.
        builder
            .HasOne(e => e.BaseType)
            .WithMany(e => e.MessageTypes)
            .HasForeignKey(e => e.BaseTypeId);
    }
}
