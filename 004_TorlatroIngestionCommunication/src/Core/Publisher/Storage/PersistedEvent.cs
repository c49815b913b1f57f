/*
 * Failed-publish record: sequential id, UTC save time, stream, event type key and JSON payload.
 */
namespace Torlatro.Ingestion.Communication.Core.Publisher.Storage;

public sealed class PersistedEvent
{
    public int EventId { get; init; }

    public DateTime TimeStamp { get; init; }

    public string StreamName { get; init; }

    public string EventType { get; init; }

    public string JsonData { get; init; }
}
