/*
 * Maps the ingestion state lookup table in schema di: an integer key and an enum key string, with
 * the runs in each state reachable through Ingestions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CIngestionState
{
    [Column("Ingestion_State_Id")]
    public int IngestionStateId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Inverse navigation to IngestionRun; no foreign key for it is declared in this configuration.
    /// </summary>
    public ICollection<IngestionRun> Ingestions { get; set; } = new HashSet<IngestionRun>();
}

public sealed class CIngestionStateEntityTypeConfiguration : IEntityTypeConfiguration<CIngestionState>
{
    public void Configure(EntityTypeBuilder<CIngestionState> builder)
    {
        builder.ToTable("C_Ingestion_State", "di")
            .HasKey(e => e.IngestionStateId);
    }
}
