using System.Diagnostics;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Gathers the statistics of one query from the rows it sees, the writers' payload counter and,
/// for diff runs, the diff counters. The clock starts when it is created and stops at Close.
/// </summary>
public sealed class StatisticsWriter
{
    /// <summary>
    /// The heap is sampled once per this many rows.
    /// </summary>
    private const int HeapSampleRows = 1000;

    private readonly PayloadCounter _counter;
    private readonly bool _diff;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly DateTime _startTime = DateTime.UtcNow;
    private readonly long _heapBase = GC.GetTotalMemory(false);
    private readonly long _allocatedBase = GC.GetTotalAllocatedBytes();
    private readonly int _gen2Base = GC.CollectionCount(2);

    private DateTime? _endTime;
    private long _heapPeak;
    private long _allocated;
    private int _gen2Count;
    private IReadOnlyCollection<JsonMetadataColumn>? _columns;
    private JsonLiteDiffRowOutputWriter.DiffCounters? _diffCounters;

    /// <summary>
    /// diff is true where the writers take rows, so the row count is reported; JSON documents
    /// count as items only.
    /// </summary>
    public StatisticsWriter(PayloadCounter counter, bool diff)
    {
        _counter = counter;
        _diff = diff;
        _heapPeak = _heapBase;
    }

    public int RowCount { get; private set; }

    public Task Write(object[] row)
    {
        RowCount++;

        if (RowCount % HeapSampleRows == 0)
        {
            _heapPeak = Math.Max(_heapPeak, GC.GetTotalMemory(false));
        }

        return Task.CompletedTask;
    }

    public Task Close()
    {
        _stopwatch.Stop();
        _endTime = DateTime.UtcNow;
        _heapPeak = Math.Max(_heapPeak, GC.GetTotalMemory(false));
        _allocated = GC.GetTotalAllocatedBytes() - _allocatedBase;
        _gen2Count = GC.CollectionCount(2) - _gen2Base;

        return Task.CompletedTask;
    }

    public void AddQueryMetadata(IReadOnlyCollection<JsonMetadataColumn> columns) => _columns = columns;

    public void AddDiffCounters(JsonLiteDiffRowOutputWriter.DiffCounters counters) => _diffCounters = counters;

    /// <summary>
    /// providerUnitBytes is the size of the largest unit the provider handed over, such as a raw
    /// file.
    /// </summary>
    public QueryStatistics Get(long? providerUnitBytes = null) => new()
    {
        StartTime = _startTime,
        EndTime = _endTime ?? DateTime.UtcNow,
        RowCount = _diff ? RowCount : null,
        ItemCount = RowCount + _counter.ItemCount,
        PayloadBytes = _counter.PayloadBytes,
        MaxItemBytes = Math.Max(_counter.MaxItemBytes, _diffCounters?.MaxRowBytes ?? 0),
        AddedRowCount = _diffCounters?.Added,
        DeletedRowCount = _diffCounters?.Deleted,
        HashEntriesLoaded = _diffCounters?.HashEntriesLoaded,
        HashEntriesPeak = _diffCounters?.HashEntriesPeak,
        OutputBytes = _counter.OutputBytes,
        MaxBatchBytes = _counter.MaxBatchBytes,
        HeapBaseBytes = _heapBase,
        HeapPeakBytes = _heapPeak,
        WorkingSetPeakBytes = Process.GetCurrentProcess().PeakWorkingSet64,
        AllocatedBytes = _allocated,
        GcCountGen2 = _gen2Count,
        DurationMs = (int)_stopwatch.ElapsedMilliseconds,
        ProviderUnitBytes = providerUnitBytes,
        Columns = _columns
    };
}
