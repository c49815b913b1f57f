/*
 * Exposes an EventRecord's stream, id, number, type and creation time, with the number converted
 * to long.
 */
using EventStore.Client;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventMetadata
{
    private readonly EventRecord _eventRecord;

    public EventMetadata(EventRecord eventRecord)
    {
        _eventRecord = eventRecord;
    }

    public string EventStreamId => _eventRecord.EventStreamId;
    public Uuid EventId => _eventRecord.EventId;
    public long EventNumber => _eventRecord.EventNumber.ToInt64();
    public string EventType => _eventRecord.EventType;
    public DateTime Created => _eventRecord.Created;

    /// <summary>
    /// Being a property, Empty builds a new placeholder record at stream start on each access and
    /// reads Metadata only then, after static fields are initialized, so the declaration order
    /// below does not matter.
    /// </summary>
    public static EventMetadata Empty => new(
        new EventRecord(
            "none",
            Uuid.Empty,
            StreamPosition.Start,
            Position.Start,
            Metadata,
            ReadOnlyMemory<byte>.Empty,
            ReadOnlyMemory<byte>.Empty));

    private static readonly Dictionary<string, string> Metadata = new()
    {
        {"type", "none"},
        {"content-type", "application/json"},
        {"created", "0"},
        {"is-json", "true"}
    };
}
