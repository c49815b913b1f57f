/*
 * Entity class and EF Core mapping for one node row of an ingestion run, holding a key, an
 * optional parent key, an action and raw content. The configuration keys rows by OffsetId and
 * links each one to its IngestionRun and, optionally, a CMessageVersion, with no inverse
 * collections.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Data;

public sealed class IngestionNodeData : IIngestionDataRow
{
    [Column("Offset_Id")]
    public int              OffsetId                {get; set; }
    [Column("Ingestion_Id")]
    public int              IngestionId             {get; set; }
    /// <summary>
    /// Nullable, so a node may have no message version and the relationship below is optional.
    /// </summary>
    [Column("Message_Version_Id")]
    public int?             MessageVersionId        {get; set; }
    [Column("Action")]
    public string           Action                  {get; set; }
    [Column("Key_Value")]
    public string           KeyValue                {get; set; }
    [Column("Key_Hash")]
    public byte[]           KeyHash                 {get; set; }
    /// <summary>
    /// The parent is referenced by key value and hash, not by a foreign key, so EF Core enforces no
    /// link between parent and child nodes.
    /// </summary>
    [Column("Parent_Key_Value")]
    public string           ParentKeyValue          {get; set; }
    [Column("Parent_Key_Hash")]
    public byte[]           ParentKeyHash           {get; set; }
    [Column("Content")]
    public byte[]           Content                 {get; set; }
    
    /* Navigation properties */
    public IngestionRun     IngestionRun            {get; set; }
    public CMessageVersion  MessageVersion          {get; set; }
}

public sealed class IngestionNodeDataEntityTypeConfiguration : IEntityTypeConfiguration<IngestionNodeData>
{
    public void Configure(EntityTypeBuilder<IngestionNodeData> builder)
    {
        // A single-column key on OffsetId, so offsets must be unique across all runs stored in
        // this table.
        builder.HasKey(e => e.OffsetId);
        
        // The run link is required because IngestionId is non-nullable; WithMany() leaves
        // IngestionRun without a node collection.
        builder.HasOne<IngestionRun>(e => e.IngestionRun)
            .WithMany()
            .HasForeignKey(e => e.IngestionId);
        
        // Optional relationship, because MessageVersionId can be null.
        builder.HasOne<CMessageVersion>(e => e.MessageVersion)
            .WithMany()
            .HasForeignKey(e => e.MessageVersionId);
    }
}
