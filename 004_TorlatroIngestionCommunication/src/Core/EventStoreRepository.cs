/*
 * Reads events from one stream with a single EventStoreClient and turns each into T, dropping any
 * that EventConverter cannot convert. ReadAllEvents is ReadEvents with no start position. Options
 * choose the direction, count limit, link resolution, deadline and credentials, and null options
 * fall back to a fresh default instance.
 */
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using System.Threading;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventStoreRepository : IEventStreamRepository
{
    private readonly EventStoreClient _eventStoreClient;

    public EventStoreRepository(EventStoreClient eventStoreClient)
    {
        _eventStoreClient = eventStoreClient;
    }

    public Task<IReadOnlyCollection<T>> ReadAllEvents<T>(string streamName, ReadEventsOptions? options = null, CancellationToken cancellationToken = default)
        => ReadEvents<T>(streamName, options: options, cancellationToken: cancellationToken);

    public async Task<IReadOnlyCollection<T>> ReadEvents<T>(
        string streamName,
        long? fromPosition = null,
        ReadEventsOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= ReadEventsOptions.Default;

        var direction = options.Backwards
            ? Direction.Backwards
            : Direction.Forwards;

        // An explicit position wins in either direction, so fromPosition 10 read backwards yields
        // 10, 9, 8 and so on. Without one, a backwards read starts at End and a forwards read at
        // Start.
        var start = fromPosition.HasValue
            ? StreamPosition.FromInt64(fromPosition.Value)
            : options.Backwards
                ? StreamPosition.End
                : StreamPosition.Start;

        // The whole read is buffered into a list before conversion. With the default MaxCount of
        // long.MaxValue, that is every event in the stream.
        var events = await _eventStoreClient
            .ReadStreamAsync(
                direction: direction,
                streamName: streamName,
                revision: start,
                maxCount: options.MaxCount,
                resolveLinkTos: options.ResolveLinkTos,
                deadline: options.Deadline,
                userCredentials: options.Credentials,
                cancellationToken: cancellationToken)
            .ToListAsync(cancellationToken);

        // events.Count is only an upper bound, because unconvertible events are skipped.
        var result = new List<T>(events.Count);

        foreach (var ev in events)
        {
            // A failed conversion drops the event silently, so the result can be shorter than the
            // read.
            if (EventConverter.TryToStreamEvent<T>(ev, out var streamEvent))
            {
                result.Add(streamEvent!);
            }
        }

        return result;
    }
}

public sealed class ReadEventsOptions
{
    public bool Backwards { get; init; }

    /// <summary>
    /// long.MaxValue places no practical limit on the number of events read.
    /// </summary>
    public long MaxCount { get; init; } = long.MaxValue;

    public bool ResolveLinkTos { get; init; } = true;

    public TimeSpan? Deadline { get; init; }

    public UserCredentials? Credentials { get; init; }

    /// <summary>
    /// Each access returns a new instance, so callers cannot change a shared default.
    /// </summary>
    public static ReadEventsOptions Default => new();
}
