namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Records authentication outcome metrics.
/// </summary>
public interface IAuthMetricsRecorder
{
    /// <summary>A client_assertion was rejected, with a stable reason code.</summary>
    void ClientAssertionRejected(string reason);
}
