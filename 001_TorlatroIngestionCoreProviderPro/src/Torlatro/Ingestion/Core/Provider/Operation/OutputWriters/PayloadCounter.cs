namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Counts the bytes the output writers of one query produce: the JSON text before compression
/// (payload) and the bytes stored in the files (output).
/// </summary>
public sealed class PayloadCounter
{
    public int ItemCount { get; private set; }

    public long PayloadBytes { get; private set; }

    public long MaxItemBytes { get; private set; }

    public long OutputBytes { get; private set; }

    public long MaxBatchBytes { get; private set; }

    /// <summary>
    /// Wraps a file stream so that the stored bytes are counted into OutputBytes and, per file, into
    /// MaxBatchBytes.
    /// </summary>
    internal Stream CountOutput(Stream file) => new CountingStream(file, n => OutputBytes += n, total => MaxBatchBytes = Math.Max(MaxBatchBytes, total));

    /// <summary>
    /// Wraps the stream the JSON text is written to; when item is set, the whole stream counts as
    /// one item.
    /// </summary>
    internal Stream CountPayload(Stream stream, bool item) => new CountingStream(stream, n => PayloadBytes += n, total =>
    {
        if (!item)
        {
            return;
        }

        ItemCount++;
        MaxItemBytes = Math.Max(MaxItemBytes, total);
    });

    private sealed class CountingStream(Stream inner, Action<long> written, Action<long> closed) : Stream
    {
        private long _total;
        private bool _closed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            inner.Write(buffer);
            Count(buffer.Length);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken);
            Count(buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                inner.Dispose();
                closed(_total);
            }

            base.Dispose(disposing);
        }

        private void Count(int count)
        {
            _total += count;
            written(count);
        }
    }
}
