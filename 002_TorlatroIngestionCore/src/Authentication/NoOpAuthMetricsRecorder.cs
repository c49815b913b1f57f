namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// <see cref="IAuthMetricsRecorder"/> that records nothing.
/// </summary>
public sealed class NoOpAuthMetricsRecorder : IAuthMetricsRecorder
{
    /// <summary>
    /// Intentionally empty; used where metrics are not wired up.
    /// </summary>
    public void ClientAssertionRejected(string reason)
    {
    }
}
