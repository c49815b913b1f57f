// Replacement for the EventStore.Client package: events as they are written to and read from the in-process store.
namespace EventStore.Client;

public sealed class EventData
{
    public EventData(Uuid eventId, string type, ReadOnlyMemory<byte> data, ReadOnlyMemory<byte>? metadata = null,
        string contentType = "application/json")
    {
        EventId = eventId;
        Type = type;
        Data = data;
        Metadata = metadata ?? ReadOnlyMemory<byte>.Empty;
    }

    public Uuid EventId { get; }
    public string Type { get; }
    public ReadOnlyMemory<byte> Data { get; }
    public ReadOnlyMemory<byte> Metadata { get; }
}

/// <summary>
/// A stored event. The system metadata holds "type" and "created" (ticks since the Unix epoch, UTC).
/// </summary>
public sealed class EventRecord
{
    public EventRecord(string eventStreamId, Uuid eventId, StreamPosition eventNumber, Position position,
        IDictionary<string, string> metadata, ReadOnlyMemory<byte> data, ReadOnlyMemory<byte> customMetadata)
    {
        EventStreamId = eventStreamId;
        EventId = eventId;
        EventNumber = eventNumber;
        EventType = metadata["type"];
        Created = DateTime.UnixEpoch.AddTicks(long.Parse(metadata["created"]));
        Data = data;
        Metadata = customMetadata;
    }

    public string EventStreamId { get; }
    public Uuid EventId { get; }
    public StreamPosition EventNumber { get; }
    public string EventType { get; }
    public DateTime Created { get; }
    public ReadOnlyMemory<byte> Data { get; }
    public ReadOnlyMemory<byte> Metadata { get; }
}

public readonly struct ResolvedEvent
{
    public ResolvedEvent(EventRecord @event) => Event = @event;

    public EventRecord Event { get; }
}

public abstract record StreamMessage
{
    public sealed record Event(ResolvedEvent ResolvedEvent) : StreamMessage;
}

/// <summary>
/// Stream settings; the store honours MaxCount (only the newest MaxCount events stay readable).
/// </summary>
public sealed record StreamMetadata
{
    public StreamMetadata(int? maxCount = null, TimeSpan? maxAge = null, StreamPosition? truncateBefore = null,
        TimeSpan? cacheControl = null, StreamAcl? acl = null, System.Text.Json.JsonDocument? customMetadata = null)
    {
        MaxCount = maxCount;
        MaxAge = maxAge;
        TruncateBefore = truncateBefore;
        CacheControl = cacheControl;
        Acl = acl;
        CustomMetadata = customMetadata;
    }

    public int? MaxCount { get; }
    public TimeSpan? MaxAge { get; }
    public StreamPosition? TruncateBefore { get; }
    public TimeSpan? CacheControl { get; }
    public StreamAcl? Acl { get; }
    public System.Text.Json.JsonDocument? CustomMetadata { get; }
}

public sealed class StreamMetadataResult
{
    internal StreamMetadataResult(StreamMetadata? metadata) => Metadata = metadata;

    /// <summary>
    /// Null when no metadata was ever set on the stream.
    /// </summary>
    public StreamMetadata? Metadata { get; }
}
