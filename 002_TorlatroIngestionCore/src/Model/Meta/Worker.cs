/*
 * Defines the Worker entity, mapped to di.Worker with its columns named by [Column] attributes and
 * a link to CWorkerState.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class Worker
{
    [Column("Worker_Id")]
    public int WorkerId { get; set; }

    [Column("Ident")]
    public string? Ident { get; set; }

    [Column("Worker_State_Id")]
    public int WorkerStateId { get; set; }

    [Column("Connection_String")]
    public string? ConnectionString { get; set; }

    public CWorkerState? WorkerState { get; set; }

    /// <summary>
    /// Starts as an empty set so a new Worker has no null collection.
    /// </summary>
    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();
}

public sealed class WorkerEntityTypeConfiguration : IEntityTypeConfiguration<Worker>
{
    public void Configure(EntityTypeBuilder<Worker> builder)
    {
        builder.ToTable("Worker", "di");

        builder.HasKey(e => e.WorkerId);

        // WorkerStateId is a non-nullable int, so this relationship is required.
        builder
            .HasOne(e => e.WorkerState)
            .WithMany(e => e.Workers)
            .HasForeignKey(e => e.WorkerStateId);
    }
}
