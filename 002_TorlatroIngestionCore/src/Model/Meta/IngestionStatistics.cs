/*
 * Per-run measurement row keyed by IngestionStatisticsId and tied to a run through IngestionId:
 * row and item counts, byte totals and maxima, hash entry counts, heap, live, working-set and GC
 * figures, a duration, an isolation flag and a query payload.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionStatistics
{
	[Column("Ingestion_Statistics_Id")]
	public int IngestionStatisticsId { get; set; }

	[Column("Ingestion_Id")]
	public int IngestionId { get; set; }

	/// <summary>
	/// Nullable counts such as this one hold null when no value was set, whereas ItemCount,
	/// PayloadBytes and the other non-nullable columns hold 0 on a new instance.
	/// </summary>
	[Column("Row_Count")]
	public int? RowCount { get; set; }

	[Column("Item_Count")]
	public int ItemCount { get; set; }

	[Column("Payload_Bytes")]
	public long PayloadBytes { get; set; }

	[Column("Max_Item_Bytes")]
	public long MaxItemBytes { get; set; }

	[Column("Added_Row_Count")]
	public int? AddedRowCount { get; set; }

	[Column("Deleted_Row_Count")]
	public int? DeletedRowCount { get; set; }

	[Column("Hash_Entries_Loaded")]
	public int? HashEntriesLoaded { get; set; }

	[Column("Hash_Entries_Peak")]
	public int? HashEntriesPeak { get; set; }

	[Column("Output_Bytes")]
	public long OutputBytes { get; set; }

	[Column("Max_Batch_Bytes")]
	public long MaxBatchBytes { get; set; }

	[Column("Heap_Base_Bytes")]
	public long? HeapBaseBytes { get; set; }

	[Column("Heap_Peak_Bytes")]
	public long? HeapPeakBytes { get; set; }

	[Column("Working_Set_Peak_Bytes")]
	public long? WorkingSetPeakBytes { get; set; }

	[Column("Duration_Ms")]
	public int DurationMs { get; set; }

	[Column("Is_Isolated")]
	public bool IsIsolated { get; set; }

	[Column("Query_JSON")]
	public string? QueryJson { get; set; }

	/// <summary>
	/// Non-nullable, so a row saved without setting it carries DateTime.MinValue.
	/// </summary>
	[Column("Created")]
	public DateTime Created { get; set; }

	[Column("Provider_Unit_Bytes")]
	public long? ProviderUnitBytes { get; set; }

	[Column("Live_Base_Bytes")]
	public long? LiveBaseBytes { get; set; }

	[Column("Live_Peak_Bytes")]
	public long? LivePeakBytes { get; set; }

	[Column("Peak_Gen2_Bytes")]
	public long? PeakGen2Bytes { get; set; }

	[Column("Peak_Loh_Bytes")]
	public long? PeakLohBytes { get; set; }

	[Column("Allocated_Bytes")]
	public long? AllocatedBytes { get; set; }

	[Column("Gc_Count_Gen2")]
	public int? GcCountGen2 { get; set; }

	[Column("Concurrent_Runs_Peak")]
	public int? ConcurrentRunsPeak { get; set; }

	/// <summary>
	/// Only this side has a navigation; IngestionRun exposes no collection of statistics, and
	/// nothing in the mapping limits a run to one row.
	/// </summary>
	public IngestionRun IngestionRun { get; set; } = null!;
}
