namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Per-stream decompression budget: per-entry and cumulative byte ceilings plus a running compression
/// ratio against the compressed bytes. <see cref="WrapEntry"/> wraps a sink stream so every byte a
/// decoder writes to that sink passes the budget first — counted, ratio-checked, and refused <b>before</b>
/// it reaches the sink.
/// </summary>
/// <remarks>
/// Wrapping the sink means a member that trips the budget is refused before the offending buffer
/// reaches its destination.
///
/// The ratio check applies only once an entry has inflated at least the ratio floor, so small
/// well-formed entries are never ratio-rejected. Per-entry and cumulative ceilings and the ratio are
/// checked on every write.
/// </remarks>
public sealed class DecompressionBudget
{
    private readonly long _maxEntryBytes;
    private readonly long _maxTotalBytes;
    private readonly int _maxCompressionRatio;
    private readonly long _ratioCheckThresholdBytes;
    private readonly string _entryLimitName;
    private readonly string _totalLimitName;

    public DecompressionBudget(
        long maxEntryBytes,
        long maxTotalBytes,
        int maxCompressionRatio,
        long ratioCheckThresholdBytes,
        string entryLimitName = nameof(DecompressionLimits.MaxEntryBytes),
        string totalLimitName = nameof(DecompressionLimits.MaxTotalBytes))
    {
        // Zero or negative caps are refused here. This means CheckBudget can divide by the ratio
        // and never meets a zero ceiling.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntryBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTotalBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCompressionRatio);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ratioCheckThresholdBytes);

        _maxEntryBytes = maxEntryBytes;
        _maxTotalBytes = maxTotalBytes;
        _maxCompressionRatio = maxCompressionRatio;
        _ratioCheckThresholdBytes = ratioCheckThresholdBytes;
        // The limit names only label refusals; each exception carries whichever name the caller
        // supplied.
        _entryLimitName = entryLimitName;
        _totalLimitName = totalLimitName;
    }

    /// <summary>Cumulative inflated bytes charged to this budget so far.</summary>
    public long TotalBytes { get; private set; }

    /// <summary>
    /// Wraps <paramref name="destination"/> so every byte copied to it passes the budget first —
    /// counted, ratio-checked, and refused <b>before</b> it reaches the sink. <paramref name="entryName"/>
    /// identifies the member in refusals and <paramref name="compressedLength"/> is the basis of the
    /// ratio check; charges are cumulative for the budget's lifetime across every wrapped sink.
    /// </summary>
    public Stream WrapEntry(Stream destination, string entryName, long compressedLength)
    {
        // Each wrapper keeps its own per-entry count. TotalBytes on this budget is shared by every
        // wrapper it hands out.
        return new BudgetedWriteStream(destination, this, entryName, compressedLength);
    }

    /// <summary>Budget check used by the wrapped write streams before each write.</summary>
    /// <remarks>
    /// Per-entry and cumulative ceilings are evaluated on every check; the ratio check applies once the
    /// entry has inflated at least the ratio floor and a compressed length is known.
    /// </remarks>
    internal void CheckBudget(string entryName, long entryAfter, long totalAfter, long compressedLength)
    {
        // The comparisons are strict: an entry exactly at a ceiling passes, and one byte more is
        // refused.
        if (entryAfter > _maxEntryBytes)
        {
            throw new DecompressionLimitExceededException(entryName, _entryLimitName, entryAfter, _maxEntryBytes);
        }

        if (totalAfter > _maxTotalBytes)
        {
            throw new DecompressionLimitExceededException(entryName, _totalLimitName, totalAfter, _maxTotalBytes);
        }

        // The ratio check is skipped when compressedLength is 0 or less, since no ratio can be
        // formed. With a 1 MiB floor, an entry compressed to 100 bytes may still inflate to
        // 1,048,575 bytes, far past 200 × 100 = 20,000.
        if (compressedLength > 0 && entryAfter >= _ratioCheckThresholdBytes)
        {
            // When compressedLength × ratio would pass long.MaxValue, the allowance saturates
            // instead of wrapping negative. Example: 10,000 compressed bytes at 200× allow
            // 2,000,000 inflated bytes.
            long maxAllowed = compressedLength > long.MaxValue / _maxCompressionRatio
                ? long.MaxValue
                : compressedLength * _maxCompressionRatio;
            if (entryAfter > maxAllowed)
            {
                throw new DecompressionLimitExceededException(
                    entryName, nameof(DecompressionLimits.MaxCompressionRatio), entryAfter, maxAllowed);
            }
        }
    }

    /// <summary>
    /// Sink wrapper: every byte a copy loop writes passes the budget before reaching the inner stream,
    /// regardless of who copies (`CopyToAsync`, a `WriteAsync` loop, or a synchronous `Write`).
    /// </summary>
    /// <remarks>
    /// The synchronous and asynchronous write primitives (`byte[]`, `ReadOnlySpan&lt;byte&gt;` and
    /// `ReadOnlyMemory&lt;byte&gt;` shapes) are all overridden explicitly, each checking the budget before
    /// writing and committing the new counts only after the inner write completes.
    /// </remarks>
    private sealed class BudgetedWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly DecompressionBudget _budget;
        private readonly string _entryName;
        private readonly long _compressedLength;
        private long _entryBytes;

        public BudgetedWriteStream(Stream inner, DecompressionBudget budget, string entryName, long compressedLength)
        {
            _inner = inner;
            _budget = budget;
            _entryName = entryName;
            _compressedLength = compressedLength;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length, Position, Read, Seek and SetLength throw because the wrapper only forwards
        /// writes. A copy loop writing to it needs none of them.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() => _inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The order is check, then write, then commit. A refused block writes nothing, and a block
        /// whose inner write throws leaves both counters unchanged.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            long entryAfter = _entryBytes + count;
            // TotalBytes is read fresh on every write, so bytes committed through earlier wrappers
            // of this budget count against the cumulative cap.
            long totalAfter = _budget.TotalBytes + count;
            _budget.CheckBudget(_entryName, entryAfter, totalAfter, _compressedLength);

            _inner.Write(buffer, offset, count);
            _entryBytes = entryAfter;
            _budget.TotalBytes = totalAfter;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            long entryAfter = _entryBytes + buffer.Length;
            long totalAfter = _budget.TotalBytes + buffer.Length;
            _budget.CheckBudget(_entryName, entryAfter, totalAfter, _compressedLength);

            _inner.Write(buffer);
            _entryBytes = entryAfter;
            _budget.TotalBytes = totalAfter;
        }

        /// <summary>
        /// CheckBudget runs before the task is built, so a refusal throws from this call itself
        /// rather than faulting the returned task.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            long entryAfter = _entryBytes + count;
            long totalAfter = _budget.TotalBytes + count;
            _budget.CheckBudget(_entryName, entryAfter, totalAfter, _compressedLength);

            // The counters advance only after the inner write completes. A cancelled or failed
            // write leaves them as they were.
            static async Task Committed(
                BudgetedWriteStream self,
                byte[] buffer,
                int offset,
                int count,
                long entryAfter,
                long totalAfter,
                CancellationToken cancellationToken)
            {
                await self._inner.WriteAsync(buffer, offset, count, cancellationToken);
                self._entryBytes = entryAfter;
                self._budget.TotalBytes = totalAfter;
            }

            return Committed(this, buffer, offset, count, entryAfter, totalAfter, cancellationToken);
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            long entryAfter = _entryBytes + buffer.Length;
            long totalAfter = _budget.TotalBytes + buffer.Length;
            _budget.CheckBudget(_entryName, entryAfter, totalAfter, _compressedLength);

            return WriteAsyncCommitted(buffer, entryAfter, totalAfter, cancellationToken);
        }

        private async ValueTask WriteAsyncCommitted(
            ReadOnlyMemory<byte> buffer,
            long entryAfter,
            long totalAfter,
            CancellationToken cancellationToken)
        {
            await _inner.WriteAsync(buffer, cancellationToken);
            _entryBytes = entryAfter;
            _budget.TotalBytes = totalAfter;
        }

        /// <summary>
        /// Disposes the inner sink. The budget wrapper holds no native resources of its own, so the
        /// non-async path is only this — <see cref="DisposeAsync"/> below is the async path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the disposing path touches the inner stream; a finalizer call leaves it alone.
            if (disposing)
            {
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Disposes the inner sink asynchronously, then releases the wrapper itself without disposing
        /// the inner sink a second time.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await _inner.DisposeAsync();
            // This passes disposing: false so the inner sink, already disposed above, is not
            // disposed a second time.
            Dispose(disposing: false);
            GC.SuppressFinalize(this);
        }
    }
}
