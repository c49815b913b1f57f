namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// The figures of one query, as stored in the ingestion statistics; settable, since they travel in
/// "_metadata.json".
/// </summary>
public sealed class QueryStatistics
{
    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    /// <summary>
    /// Null for JSON documents, which are counted in ItemCount only.
    /// </summary>
    public int? RowCount { get; set; }

    public int ItemCount { get; set; }

    public long PayloadBytes { get; set; }

    public long MaxItemBytes { get; set; }

    public int? AddedRowCount { get; set; }

    public int? DeletedRowCount { get; set; }

    public int? HashEntriesLoaded { get; set; }

    public int? HashEntriesPeak { get; set; }

    public long OutputBytes { get; set; }

    public long MaxBatchBytes { get; set; }

    public long? HeapBaseBytes { get; set; }

    public long? HeapPeakBytes { get; set; }

    public long? WorkingSetPeakBytes { get; set; }

    public long? AllocatedBytes { get; set; }

    public int? GcCountGen2 { get; set; }

    public int DurationMs { get; set; }

    public long? ProviderUnitBytes { get; set; }

    public IReadOnlyCollection<JsonMetadataColumn>? Columns { get; set; }

    /// <summary>
    /// For outputs written without running a query, such as the deleted rows of a key no longer
    /// requested.
    /// </summary>
    public static QueryStatistics NoRowsScanned => new() { RowCount = 0 };

    public static QueryStatistics Empty => new();
}
