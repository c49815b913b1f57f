namespace Torlatro.Ingestion.Communication.Configuration;

/// <summary>
/// Bound from the "EventStore" section, where any key without a matching property fails binding.
/// </summary>
public sealed class EventStoreDbConfig
{
    public string ConnectionString { get; init; }

    /// <summary>
    /// Per-command ceiling (seconds) for a single call to the event store.
    /// </summary>
    public int OperationTimeoutSeconds { get; init; } = 30;

    /// <summary>
    /// How many consecutive append timeouts force a reset of the connection.
    /// </summary>
    public int ConsecutiveAppendTimeoutsBeforeReset { get; init; } = 3;
}
