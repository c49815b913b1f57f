/*
 * Holds a subscription's identity (key, stream, partition and options) and maps each event type to
 * its distinct handler types. Handlers from the given collection are registered at construction,
 * and RegisterHandler can add more later. LastEventNumber can be set only inside the assembly.
 */
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;


namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventStoreSubscription
{
    public string Key { get; }
    public string StreamName { get; }

    public ulong? LastEventNumber { get; internal set; }

    public int Partition { get; }
    public EventStoreSubscriptionOptions Options { get; }

    /// <summary>
    /// A HashSet per event type means registering the same event and handler pair twice has no
    /// effect.
    /// </summary>
    private readonly Dictionary<Type, HashSet<Type>> _types = new();

    public EventStoreSubscription(string streamName, string subscriptionKey, EventStoreSubscriptionOptions options, EventHandlersCollection handlers, int partition)
    {
        StreamName = streamName;
        Key = subscriptionKey;
        Options = options;
        Partition = partition;

        RegisterHandlers(handlers);
    }

    private void RegisterHandlers(EventHandlersCollection handlers)
    {
        foreach (var (eventType, handlerType) in handlers)
        {
            RegisterHandler(eventType, handlerType);
        }
    }

    public void RegisterHandler(Type eventType, Type handlerType)
    {
        if (!_types.TryGetValue(eventType, out var types))
        {
            types = new();
            _types[eventType] = types;
        }

        types.Add(handlerType);
    }

    /// <summary>
    /// A copy is returned so callers cannot change the registry. An unregistered event type gives
    /// an empty collection, and the HashSet gives no guaranteed order.
    /// </summary>
    public IReadOnlyCollection<Type> GetHandlerTypes(Type eventType)
    {
        if (!_types.TryGetValue(eventType, out var types))
        {
            return [];
        }
        return types.ToList();
    }
}
