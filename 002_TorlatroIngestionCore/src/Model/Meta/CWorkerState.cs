/*
 * Maps the worker state lookup table to Worker_State in schema di, an integer key and an enum key
 * string, and exposes the workers in each state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// Worker liveness lifecycle state.
/// </summary>
public sealed class CWorkerState
{
    [Column("Worker_State_Id")]
    public int WorkerStateId { get; set; }

    [Column("Enum_Key")]
    public string? EnumKey { get; set; }

    /// <summary>
    /// Inverse navigation for Worker rows; no foreign key for it is declared in this configuration.
    /// </summary>
    public ICollection<Worker> Workers { get; set; } = new HashSet<Worker>();
}

public sealed class CWorkerStateEntityTypeConfiguration : IEntityTypeConfiguration<CWorkerState>
{
    public void Configure(EntityTypeBuilder<CWorkerState> builder)
    {
        builder.ToTable("Worker_State", "di")
            .HasKey(e => e.WorkerStateId);
    }
}
