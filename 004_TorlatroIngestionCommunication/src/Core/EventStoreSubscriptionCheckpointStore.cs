/*
 * Keeps subscription checkpoints as events in a per-subscription stream named from the key plus
 * ".checkpoint", passed through the name resolver. Load reads backwards from the end for the
 * newest event and returns its EventNumber, or null. Store appends a new event. Before the first
 * append for a stream name, this instance sets maxCount 1 metadata on it, tracked in a
 * lock-guarded set. Every server call runs under the configured per-operation timeout.
 */
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventStoreSubscriptionCheckpointStore : ISubscriptionCheckpointStore
{
    private readonly IEventStoreClientFactory _eventStoreClientFactory;
    private readonly IEventStreamNameResolver _streamNameResolver;
    private readonly TimeSpan _operationTimeout;
    /// <summary>
    /// Holds the stream names whose metadata this instance has already ensured. It lives only as
    /// long as the instance, so a new instance checks the metadata again.
    /// </summary>
    private readonly HashSet<string> _existingStreams = new();
    private readonly object _existingStreamLock = new();

    public EventStoreSubscriptionCheckpointStore(IEventStoreClientFactory eventStoreClientFactory, IEventStreamNameResolver streamNameResolver, IOptions<EventStoreDbConfig> config)
    {
        _eventStoreClientFactory = eventStoreClientFactory;
        _streamNameResolver = streamNameResolver;
        _operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);
    }

    public async Task<ulong?> Load(string subscriptionKey, string streamName, CancellationToken ct = default)
    {
        // The checkpoint stream name comes from subscriptionKey alone.
        var checkpointStreamName = _streamNameResolver.Get($"{subscriptionKey}.checkpoint");

        var lastEvent = await EventStoreDeadline.Run(
            async token =>
            {
                var result = _eventStoreClientFactory.Get(0).ReadStreamAsync(
                    Direction.Backwards,
                    checkpointStreamName,
                    StreamPosition.End,
                    maxCount: 1,
                    cancellationToken: token);

                // A missing stream is detected before enumeration, so a subscription with no
                // checkpoint yet loads as null.
                if (await result.ReadState == ReadState.StreamNotFound)
                {
                    return default(ResolvedEvent?);
                }

                // maxCount 1 read backwards from End returns at most the newest event.
                var events = await result.ToListAsync(token);
                return events.FirstOrDefault();
            },
            _operationTimeout, "checkpoint-load", ct);

        // When conversion fails, including for a null event, the result is null, which means no
        // checkpoint.
        return !EventConverter.TryToStreamEvent<SubscriptionMetadataEvent>(lastEvent, out var subscriptionMetadataEvent)
            ? null
            : subscriptionMetadataEvent!.EventNumber;
    }

    public async Task Store(string subscriptionKey, ulong? eventNumber, CancellationToken ct = default)
    {
        // A null number writes nothing, and any earlier checkpoint stays in place.
        if (eventNumber is null)
        {
            return;
        }

        var streamName = _streamNameResolver.Get($"{subscriptionKey}.checkpoint");
        bool streamAlreadyExists;

        lock (_existingStreamLock)
        {
            // The lock covers only the set lookup, because the metadata call awaits and cannot run
            // inside a lock. Two concurrent first calls can therefore both reach
            // SetCheckpointStreamMetadata.
            streamAlreadyExists = _existingStreams.Contains(streamName);
        }

        if (!streamAlreadyExists)
        {
            // Metadata is set before the first append; the append below creates the stream if missing.
            await SetCheckpointStreamMetadata(streamName, ct);

            lock (_existingStreamLock)
            {
                // The name is recorded only after the metadata call returns. If that call throws,
                // the next Store tries again.
                _existingStreams.Add(streamName);
            }
        }

        var eventData = EventConverter.ToJsonEventData(new SubscriptionMetadataEvent(eventNumber), null);
        // StreamState.Any appends without a revision check, so the latest append becomes the
        // newest checkpoint.
        await EventStoreAppend.Run(
            _eventStoreClientFactory,
            0,
            (client, token) => client.AppendToStreamAsync(
                streamName,
                StreamState.Any,
                [eventData],
                cancellationToken: token),
            _operationTimeout,
            "checkpoint-store",
            ct);
    }

    private async Task SetCheckpointStreamMetadata(string streamName, CancellationToken ct)
    {
        // maxCount 1 leaves only the newest checkpoint event readable, which is the one Load
        // reads.
        await SetMetadata(streamName, new StreamMetadata(
            maxCount: 1,
            maxAge: null,
            truncateBefore: null,
            cacheControl: null,
            acl: null,
            customMetadata: null
        ), ct);
    }

    /// <summary>
    /// Reads the current metadata and writes only when it differs. After a restart, an existing
    /// stream that already has maxCount 1 costs a read but no write.
    /// </summary>
    private async Task SetMetadata(string streamName, StreamMetadata metadata, CancellationToken ct = default)
    {
        var streamMetadata = await EventStoreDeadline.Run(
            token => _eventStoreClientFactory.Get(0)
                .GetStreamMetadataAsync(streamName, cancellationToken: token),
            _operationTimeout, "checkpoint-metadata-get", ct);

        if (metadata.Equals(streamMetadata.Metadata))
        {
            return;
        }

        await EventStoreAppend.Run(
            _eventStoreClientFactory,
            0,
            (client, token) => client.SetStreamMetadataAsync(
                streamName,
                StreamState.Any,
                metadata,
                cancellationToken: token),
            _operationTimeout,
            "checkpoint-metadata-set",
            ct);
    }

    [EventType("Torlatro_Ingestion_Communication_Core_EventStoreSubscriptionCheckpointRepository+SubscriptionMetadataEvent", false)]
    [EventType("subscription_metadata_event", true)]
    private sealed record SubscriptionMetadataEvent(ulong? EventNumber) : IEvent;
}
