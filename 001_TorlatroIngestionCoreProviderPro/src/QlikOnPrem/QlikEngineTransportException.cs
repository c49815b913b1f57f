namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// A transport fault on the Engine round-trip — the WebSocket dropped, or a read stalled past
/// the per-message timeout. Raised instead of letting a dead connection hang the call indefinitely
/// or surface a raw <c>TaskCanceledException</c>.
/// </summary>
public sealed class QlikEngineTransportException : QlikEngineException
{
    /// <summary>
    /// This derives from QlikEngineException, so a catch on the base also receives transport
    /// faults. The classifier still retries these, while request exceptions are never retried.
    /// </summary>
    public QlikEngineTransportException(string message) : base(message) { }
}
