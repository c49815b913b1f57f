using System.Collections.Concurrent;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
///     Hands a self-healing <see cref="EventStoreClient" /> to each subscription and dispatcher.
///     The factory tracks append timeouts per client and swaps a client out once it has timed out
///     the configured number of times in a row; callers asking afterwards get the fresh client.
/// </summary>
public sealed class EventStoreClientFactory : IEventStoreClientFactory, IDisposable
{
    /// <summary>
    ///     How many consecutive client numbers share one EventStore client.
    /// </summary>
    private const int ClientSubscriptionCount = 99;

    private readonly EventStoreDbConfig _config;
    private readonly ILogger<EventStoreClientFactory> _logger;
    private readonly ConcurrentDictionary<int, ClientSlot> _clients = new();

    private volatile bool _disposed;

    public EventStoreClientFactory(
        IOptions<EventStoreDbConfig> config,
        ILogger<EventStoreClientFactory> logger)
    {
        _config = config.Value;
        _logger = logger;
    }

    /// <summary>
    ///     The client <paramref name="clientNumber" /> may use: every
    ///     <see cref="ClientSubscriptionCount" /> consecutive numbers share one lazily created client.
    /// </summary>
    public EventStoreClient Get(int clientNumber = 0)
    {
        // Example: numbers 0–98 map to bucket 0 and 99–197 to bucket 1. Negative numbers from −98
        // to −1 also land in bucket 0.
        var bucket = clientNumber / ClientSubscriptionCount;
        // Lazy with ExecutionAndPublication makes sure racing callers build only one client per
        // slot, even if GetOrAdd runs the factory twice.
        return _clients.GetOrAdd(bucket, key => new ClientSlot(key, _config.ConnectionString)).Client.Value;
    }

    /// <summary>
    ///     Notes a timed-out EventStore append on <paramref name="client" /> and recreates it once
    ///     the client has timed out the configured number of times in a row.
    /// </summary>
    public void ReportAppendTimeout(EventStoreClient client)
    {
        if (_disposed)
        {
            // Shutdown cancels in-flight appends on purpose; those timeouts must not rebuild a
            // client that nothing uses anymore.
            return;
        }

        // Find compares by reference, so a report about a client that has already been swapped out
        // finds nothing and is ignored.
        var current = Find(client);
        if (current == null)
        {
            // Already replaced by another slot; the dead client is being disposed.
            return;
        }

        var timeouts = Interlocked.Increment(ref current.ConsecutiveTimeouts);
        // The test is an exact match rather than >=, so only the caller whose increment reaches
        // the threshold starts a replacement.
        if (timeouts != _config.ConsecutiveAppendTimeoutsBeforeReset)
        {
            return;
        }

        var replacement = new ClientSlot(current.Bucket, _config.ConnectionString);
        // TryUpdate swaps only if the slot is still this one, so at most one concurrent
        // replacement wins.
        if (!_clients.TryUpdate(current.Bucket, replacement, current))
        {
            return;
        }

        _logger.LogWarning(
            "EventStore client for bucket {Bucket} recreated after {Count} consecutive append timeouts",
            current.Bucket,
            timeouts);

        // Disposing drains the dead client's in-flight calls; doing it up front would hold up the
        // caller.
        _ = Task.Run(() => DisposeQuietly(client));
    }

    /// <summary>
    ///     Clears the timeout streak: only a run of back-to-back timeouts, with no successful
    ///     append between them, is evidence of a dead connection.
    /// </summary>
    public void ReportAppendSucceeded(EventStoreClient client)
    {
        var current = Find(client);
        if (current != null && Volatile.Read(ref current.ConsecutiveTimeouts) != 0)
        {
            Volatile.Write(ref current.ConsecutiveTimeouts, 0);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Only clients that were actually created get disposed, so an unused Lazy is never forced
        // into building a connection.
        foreach (var slot in _clients.Values)
        {
            if (slot.Client.IsValueCreated)
            {
                DisposeQuietly(slot.Client.Value);
            }
        }

        _clients.Clear();
    }

    private ClientSlot? Find(EventStoreClient client)
    {
        foreach (var slot in _clients.Values)
        {
            // Checking IsValueCreated first avoids creating a client merely in order to compare
            // it.
            if (slot.Client.IsValueCreated && ReferenceEquals(slot.Client.Value, client))
            {
                return slot;
            }
        }

        return null;
    }

    private void DisposeQuietly(EventStoreClient client)
    {
        try
        {
            client.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Disposing an EventStore client failed");
        }
    }

    private sealed class ClientSlot
    {
        public ClientSlot(int bucket, string connectionString)
        {
            Bucket = bucket;
            Client = new Lazy<EventStoreClient>(
                () => new EventStoreClient(EventStoreClientSettings.Create(connectionString)),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public int Bucket { get; }

        public Lazy<EventStoreClient> Client { get; }

        // Accessed through Volatile/Interlocked: a lost increment would hide a genuine streak.
        public int ConsecutiveTimeouts;
    }
}
