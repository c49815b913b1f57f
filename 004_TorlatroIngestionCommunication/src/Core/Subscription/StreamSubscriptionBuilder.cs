/*
 * Fluent builder for one stream subscription. It collects (event type, handler type) pairs and a
 * subscription key, which defaults to the stream name. SubscriptionExtensions reads these to
 * subscribe.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Core.Subscription;

public class StreamSubscriptionBuilder : SubscriptionBuilder
{
    internal string Stream { get; }

    internal string SubscriptionKey { get; private set; }

    /// <summary>
    /// Pairs are kept in registration order, and duplicates are not rejected.
    /// </summary>
    internal List<(Type eventType, Type handlerType)> Handlers { get; } = new();

    public StreamSubscriptionBuilder(string stream)
    {
        Stream = stream;
        SubscriptionKey = stream;
    }

    public StreamSubscriptionBuilder EventHandler<TEvent, THandler>()
        where TEvent : IEvent
        where THandler : IEventHandler<TEvent>
    {
        Handlers.Add((typeof(TEvent), typeof(THandler)));

        return this;
    }

    /// <summary>
    /// Overrides the default key; if called repeatedly, the last value wins.
    /// </summary>
    public StreamSubscriptionBuilder Key(string subscriptionKey)
    {
        SubscriptionKey = subscriptionKey;

        return this;
    }
}
