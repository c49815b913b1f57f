using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// The QVD headers of one extract, read over a single engine session rather than one connection per batch.
///
/// The engine's warm-up (the first GetColumnMetaData of a connection is much slower than
/// every later one) is paid per connection, so a fresh connection per batch would pay it
/// again each time. Keeping one session open pays it once.
/// </summary>
/// <param name="connect">
/// Opens the connection and hands back its send and an idempotent close.
/// </param>
/// <param name="stats">The extract's counters; this session's reads land in it.</param>
internal sealed class QlikQvdHeaderSession(
    QlikQvdHeaderSession.Connector connect,
    QlikQvdHeaderStats stats) : IAsyncDisposable
{
    /// <summary>Gives a new connection: its send, and an idempotent close.</summary>
    internal delegate Task<(
        Func<string, JToken?, int, CancellationToken, Task<JToken?>> Send,
        Func<Task> Close)> Connector(CancellationToken ct);

    /// <summary>
    /// Null when no connection is open; set and cleared together with _close.
    /// </summary>
    private Func<string, JToken?, int, CancellationToken, Task<JToken?>>? _send;
    private Func<Task>? _close;
    /// <summary>
    /// The session app's handle, or null when the open connection gave none.
    /// </summary>
    private int? _handle;

    /// <summary>
    /// How many connections the session has opened. One, unless a read failed
    /// mid-batch and the session had to reconnect.
    /// </summary>
    public int Opened { get; private set; }

    /// <summary>How long to wait between flaky-text retries.</summary>
    public int TextRetryDelayMs { get; init; }

    /// <summary>
    /// Whether a connection is currently open. Lets the caller tell a healthy session
    /// from one whose connection a failed read just closed (the next read pays another
    /// handshake).
    /// </summary>
    public bool IsOpen => _close != null;

    /// <summary>
    /// Reads the QVD headers over one engine session, opening it first when none is open.
    /// </summary>
    public async Task<List<QlikQvdHeader>> ReadAsync(
        IReadOnlyList<QlikQvdHeaderRequest> requests,
        CancellationToken ct)
    {
        // Connects only when nothing is open, so consecutive batches share one connection and one
        // warm-up.
        await OpenAsync(ct);

        // With no session app there is nothing to read, so the result is an empty list. Any reason
        // the opening recorded is in stats.
        return _handle == null
            ? []
            : await QlikQvdHeaderReader.ReadAsync(_send!, _handle.Value, requests, stats, ct);
    }

    /// <summary>
    /// Reads the include files' TEXT over the same engine session.
    ///
    /// A failed read closes the session: a dead socket cannot answer the next request.
    /// </summary>
    public async Task<QlikIncludeTextBatch> ReadTextAsync(
        IReadOnlyList<string> libPaths,
        CancellationToken ct)
    {
        try
        {
            if (_send == null)
            {
                (_send, _close) = await connect(ct);
                Opened++;

                // A connection that gives no session app is closed again and reported as
                // a failed batch, with whatever reason the opening recorded.
                var opening = new QlikQvdHeaderStats();
                // A separate stats object keeps a failed opening's reason out of the extract's
                // header counters.
                _handle = await QlikQvdHeaderReader.CreateSessionAppAsync(_send, opening, ct);
                if (_handle == null)
                {
                    await CloseAsync();
                    return QlikIncludeTextBatch.Failed(
                        opening.Failure ?? "CreateSessionApp returned no handle",
                        opening.FailureIsTransient);
                }
            }

            // Reached only when ReadAsync opened the connection and got no handle. That opening
            // recorded its reason in the shared stats.
            if (_handle == null)
                return QlikIncludeTextBatch.Failed(
                    stats.Failure ?? "CreateSessionApp returned no handle",
                    stats.FailureIsTransient);

            var batch = await QlikIncludeTextReader.ReadAsync(
                _send, _handle.Value, libPaths, ct, TextRetryDelayMs);

            // A failed batch drops the connection, so the next read reconnects and Opened goes up.
            if (batch.Failure != null)
                await CloseAsync();

            return batch;
        }
        catch
        {
            // Any exception, cancellation included, leaves the session closed before it
            // propagates.
            await CloseAsync();
            throw;
        }
    }

    private async Task OpenAsync(CancellationToken ct)
    {
        if (_send != null)
            return;

        (_send, _close) = await connect(ct);
        Opened++;

        _handle = await QlikQvdHeaderReader.CreateSessionAppAsync(_send, stats, ct);
    }

    public async Task CloseAsync()
    {
        // The fields are cleared before close is awaited. The session then reads as closed even if
        // close throws, and a second call finds nothing to close.
        var close = _close;
        _send = null;
        _close = null;
        _handle = null;

        if (close != null)
            await close();
    }

    /// <summary>
    /// Disposing after CloseAsync closes nothing twice.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync();
}
