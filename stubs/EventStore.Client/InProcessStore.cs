// Replacement for the EventStore.Client package: the in-process event store behind every client of one address.
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace EventStore.Client;

internal sealed class InProcessStore
{
    private static readonly ConcurrentDictionary<string, InProcessStore> Stores = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, StoredStream> _streams = new();
    private readonly Dictionary<string, List<ChannelWriter<StreamMessage>>> _subscribers = new();

    public static InProcessStore For(string address) => Stores.GetOrAdd(address, _ => new InProcessStore());

    public IWriteResult Append(string streamName, StreamState expectedState, IEnumerable<EventData> events)
    {
        lock (_lock)
        {
            var stream = GetOrCreate(streamName, expectedState);
            foreach (var data in events)
            {
                // An event id already written to the stream is not written again, so a retried append is harmless.
                if (!stream.EventIds.Add(data.EventId))
                    continue;

                var metadata = new Dictionary<string, string>
                {
                    ["type"] = data.Type,
                    ["created"] = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks.ToString()
                };
                var record = new EventRecord(streamName, data.EventId, new StreamPosition(stream.NextNumber++),
                    default, metadata, data.Data, data.Metadata);
                stream.Events.Add(record);
                stream.Truncate();

                if (_subscribers.TryGetValue(streamName, out var writers))
                {
                    foreach (var writer in writers)
                        writer.TryWrite(new StreamMessage.Event(new ResolvedEvent(record)));
                }
            }

            return new WriteResult(new StreamRevision(stream.NextNumber - 1));
        }
    }

    public (ReadState State, List<ResolvedEvent> Events) Read(Direction direction, string streamName,
        StreamPosition revision, long maxCount)
    {
        lock (_lock)
        {
            if (!_streams.TryGetValue(streamName, out var stream))
                return (ReadState.StreamNotFound, []);

            ulong from = revision;
            var events = direction == Direction.Forwards
                ? stream.Events.Where(e => e.EventNumber.ToUInt64() >= from)
                : Enumerable.Reverse(stream.Events).Where(e => e.EventNumber.ToUInt64() <= from);

            return (ReadState.Ok, events.Take((int)Math.Min(maxCount, int.MaxValue)).Select(e => new ResolvedEvent(e)).ToList());
        }
    }

    /// <summary>
    /// Queues the stored events after the start, then every event appended later, on one channel.
    /// </summary>
    public Channel<StreamMessage> Subscribe(string streamName, FromStream start)
    {
        var channel = Channel.CreateUnbounded<StreamMessage>();
        lock (_lock)
        {
            if (_streams.TryGetValue(streamName, out var stream))
            {
                foreach (var record in stream.Events)
                {
                    if (start.AfterPosition is { } after && record.EventNumber.ToUInt64() <= after.ToUInt64())
                        continue;
                    channel.Writer.TryWrite(new StreamMessage.Event(new ResolvedEvent(record)));
                }
            }

            if (!_subscribers.TryGetValue(streamName, out var writers))
                _subscribers[streamName] = writers = [];
            writers.Add(channel.Writer);
        }

        return channel;
    }

    public void Unsubscribe(string streamName, Channel<StreamMessage> channel)
    {
        lock (_lock)
        {
            if (_subscribers.TryGetValue(streamName, out var writers))
                writers.Remove(channel.Writer);
        }

        channel.Writer.TryComplete();
    }

    public StreamMetadata? GetMetadata(string streamName)
    {
        lock (_lock)
        {
            return _streams.TryGetValue(streamName, out var stream) ? stream.Metadata : null;
        }
    }

    /// <summary>
    /// Setting metadata creates the stream (without events) when it does not exist yet.
    /// </summary>
    public IWriteResult SetMetadata(string streamName, StreamState expectedState, StreamMetadata metadata)
    {
        lock (_lock)
        {
            var stream = GetOrCreate(streamName, expectedState);
            stream.Metadata = metadata;
            stream.Truncate();
            return new WriteResult(new StreamRevision(stream.MetadataVersions++));
        }
    }

    private StoredStream GetOrCreate(string streamName, StreamState expectedState)
    {
        if (_streams.TryGetValue(streamName, out var stream))
            return stream;

        if (expectedState == StreamState.StreamExists)
            throw new InvalidOperationException($"Append failed: stream '{streamName}' does not exist.");

        return _streams[streamName] = new StoredStream();
    }

    private sealed class StoredStream
    {
        public List<EventRecord> Events { get; } = [];
        public HashSet<Uuid> EventIds { get; } = [];
        public ulong NextNumber { get; set; }
        public StreamMetadata? Metadata { get; set; }
        public ulong MetadataVersions { get; set; }

        // Only the newest MaxCount events stay; event numbers go on counting.
        public void Truncate()
        {
            if (Metadata?.MaxCount is { } maxCount && Events.Count > maxCount)
                Events.RemoveRange(0, Events.Count - maxCount);
        }
    }
}
