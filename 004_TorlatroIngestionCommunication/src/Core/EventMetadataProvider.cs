/*
 * Holds one event's metadata per instance: Set works once and throws on a second call, and Get
 * throws until Set has run. HasMetadata lets callers check before reading.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventMetadataProvider : IEventMetadataProvider
{
    private EventMetadata? _eventMetadata;

    public bool HasMetadata { get; private set; }

    public EventMetadata Get()
    {
        return _eventMetadata ?? throw new InvalidOperationException("Event metadata is not initialized.");
    }

    public void Set(EventMetadata eventMetadata)
    {
        if (HasMetadata)
        {
            throw new InvalidOperationException("Event metadata has already been set");
        }

        _eventMetadata = eventMetadata;
        HasMetadata = true;
    }
}
