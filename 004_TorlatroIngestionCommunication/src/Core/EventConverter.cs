/*
 * Converts between EventStore records and objects with Newtonsoft JSON, mapping each stored type
 * name to a CLR type through EventTypeMapper. Record payloads are decoded as UTF-8, and an
 * unmapped type name deserializes to null rather than failing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using EventStore.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Communication.Core;

public static class EventConverter
{
    public static object? ToStreamEvent(ResolvedEvent resolvedEvent)
    {
        return Deserialize(resolvedEvent);
    }

    public static T? ToStreamEvent<T>(ResolvedEvent resolvedEvent)
    {
        return (T?)Deserialize(resolvedEvent);
    }

    public static EventData ToJsonEventData(
        object? @event,
        string? eventTypeKey)
    {
        // Each call draws a new event id, so converting the same object twice yields two distinct
        // events. Without a key, the mapper's name for the runtime type is used.
        return new EventData(
            Uuid.NewUuid(),
            eventTypeKey ?? EventTypeMapper.ToName(@event!.GetType()),
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(@event))
        );
    }
    
    public static object? Deserialize(string type, string data)
    {
        var eventType = EventTypeMapper.ToType(type);
        return eventType == null
            ? null
            : JsonConvert.DeserializeObject(data, eventType);
    }
    
    public static object? Deserialize(string type, JToken jObject)
    {
        var eventType = EventTypeMapper.ToType(type);
        return eventType == null
            ? null
            : jObject.ToObject(eventType);
    }

    private static object? Deserialize(ResolvedEvent resolvedEvent)
    {
        return Deserialize(resolvedEvent.Event.EventType, Encoding.UTF8.GetString(resolvedEvent.Event.Data.Span));
    }

    public static bool TryToStreamEvent<T>(ResolvedEvent? resolvedEvent, [NotNullWhen(true)] out T? item)
    {
        if (resolvedEvent == null)
        {
            item = default;
            return false;
        }

        // Any exception, including a failed cast to T or a malformed payload, is swallowed and
        // reported as false, the same as a null result from an unmapped type.
        try
        {
            var typedEvent = ToStreamEvent<T>(resolvedEvent.Value);
            if (typedEvent is not null)
            {
                item = typedEvent;
                return true;
            }
        }
        catch
        {
            // ignored
        }

        item = default;
        return false;
    }
}
