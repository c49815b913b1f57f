/*
 * Entity class and EF Core mapping for one edge row of an ingestion run. An edge links a from key
 * to a to key under a relation type and carries an action, hashes and raw content. The
 * configuration class keys each row by OffsetId and ties it to its IngestionRun and, optionally, a
 * CMessageVersion, both as one-to-many relationships with no inverse collection.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Data;

public sealed class IngestionEdgeData : IIngestionDataRow
{
    /// <summary>
    /// Each [Column] attribute pins the table column name, so renaming a property does not rename
    /// its column.
    /// </summary>
    [Column("Offset_Id")]
    public int              OffsetId                {get; set; }
    [Column("Ingestion_Id")]
    public int              IngestionId             {get; set; }
    /// <summary>
    /// Nullable, so an edge may exist with no message version; this is what makes the relationship
    /// configured below optional.
    /// </summary>
    [Column("Message_Version_Id")]
    public int?             MessageVersionId        {get; set; }
    [Column("Action")]
    public string           Action                  {get; set; }
    /// <summary>
    /// Hash columns hold raw bytes; nothing here computes or compares them.
    /// </summary>
    [Column("Key_Hash")]
    public byte[]           KeyHash                 {get; set; }
    [Column("From_Key_Value")]
    public string           FromKeyValue            {get; set; }
    [Column("From_Key_Hash")]
    public byte[]           FromKeyHash             {get; set; }
    [Column("To_Key_Value")]
    public string           ToKeyValue              {get; set; }
    [Column("To_Key_Hash")]
    public byte[]           ToKeyHash               {get; set; }
    [Column("Relation_Type_Key")]
    public string           RelationTypeKey         {get; set; }
    [Column("Content")]
    public byte[]           Content                 {get; set; }
    
    /* Navigation properties */
    public IngestionRun     IngestionRun            {get; set; }
    public CMessageVersion  MessageVersion          {get; set; }
}

public sealed class IngestionEdgeDataEntityTypeConfiguration : IEntityTypeConfiguration<IngestionEdgeData>
{
    public void Configure(EntityTypeBuilder<IngestionEdgeData> builder)
    {
        // The key is OffsetId alone, so offsets must be unique across the whole table, not just
        // within one run.
        builder.HasKey(e => e.OffsetId);

        // IngestionId is a non-nullable int, so every edge must belong to a run; WithMany()
        // without an argument means IngestionRun exposes no edge collection.
        builder.HasOne<IngestionRun>(e => e.IngestionRun)
            .WithMany()
            .HasForeignKey(e => e.IngestionId);
        
        // MessageVersionId is nullable, so a null value just means the edge has no message
        // version.
        builder.HasOne<CMessageVersion>(e => e.MessageVersion)
            .WithMany()
            .HasForeignKey(e => e.MessageVersionId);
    }
}
