namespace Torlatro.Ingestion.Shared;

/// <summary>
/// Timeouts shared by the providers' HTTP and WebSocket clients.
/// </summary>
public static class ProviderHttpTimeouts
{
    public static TimeSpan Overall { get; } = TimeSpan.FromMinutes(10);

    public static TimeSpan PerAttempt { get; } = TimeSpan.FromSeconds(100);

    public static TimeSpan WebSocketStall { get; } = TimeSpan.FromMinutes(2);
}
