/*
 * Dispatches an event object to a handler type chosen at runtime. The non-generic Publish closes
 * the private generic Publish over the event's runtime type and the given handler type, caching
 * the closed method per pair. Each publish opens its own DI scope, stores the event's metadata in
 * that scope, resolves the handler and every registered middleware, and runs the handler wrapped
 * by those middlewares. The scope stays alive until the pipeline's task completes.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventBus(IServiceScopeFactory serviceScopeFactory) : IEventBus
{
    private static readonly ConcurrentDictionary<(Type EventType, Type HandlerBaseType), MethodInfo>
        PublishMethods = new();

    public Task Publish(object @event, Type type, EventMetadata eventMetadata, CancellationToken ct)
    {
        // Invoke returns the Task of the generic async method, so a handler failure surfaces when
        // the returned task is awaited.
        return (Task)GetGenericPublishFor(@event, type)
            .Invoke(this, [@event, eventMetadata, ct])!;
    }

    private async Task Publish<TEvent, TEventHandler>(TEvent @event, EventMetadata metadata,
        CancellationToken ct)
        where TEvent : IEvent
        where TEventHandler : IEventHandler<TEvent>
    {
        using var scope = serviceScopeFactory.CreateScope();

        // Handlers can resolve IEventMetadataProvider from their own DI scope to stamp stored
        // records with the source event's position.
        scope.ServiceProvider.GetRequiredService<EventMetadataProvider>().Set(metadata);

        var eventHandler = scope.ServiceProvider.GetRequiredService<TEventHandler>();
        var middlewares = scope.ServiceProvider.GetServices<IEventHandlerMiddleware>()
            .ToList();

        var eventContext = new EventContext(@event, eventHandler.GetType());

        IEventHandlerMiddleware.InputDelegate middlewarePipeline = _ => eventHandler.Handle(@event, ct);
        foreach (var middleware in middlewares)
        {
            // Copying the current pipeline into next is required, because capturing
            // middlewarePipeline itself would make each wrapper call itself. The last middleware
            // listed ends up outermost: for [A, B], B runs first and its next is A, whose next
            // calls the handler.
            var next = middlewarePipeline;
            middlewarePipeline = c => middleware.InvokeAsync(next, c);
        }

        await middlewarePipeline(eventContext);
    }

    private static MethodInfo GetGenericPublishFor(object @event, Type type)
    {
        // The key uses the event's runtime type, so each subclass gets its own closed method.
        // MakeGenericMethod throws if the pair breaks the constraints.
        return PublishMethods.GetOrAdd((@event.GetType(), type), eventType =>
            typeof(EventBus)
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m =>
                    m.Name == nameof(Publish) && m.GetGenericArguments().Length > 0)
                .MakeGenericMethod(eventType.EventType, eventType.HandlerBaseType));
    }

    private class EventHandlerRunner<TEvent, TEventHandler>(
        IEnumerable<TEventHandler> eventHandlers,
        TEvent @event,
        CancellationToken ct)
        : IEventHandlerMiddleware
        where TEvent : IEvent
        where TEventHandler : IEventHandler<TEvent>
    {
        private readonly CancellationToken _ct = ct;

        private readonly TEvent _event = @event;

        private readonly IReadOnlyCollection<TEventHandler> _eventHandlers = eventHandlers.ToList();

        public async Task InvokeAsync(
            IEventHandlerMiddleware.InputDelegate next,
            EventContext context)
        {
            foreach (var eventHandler in _eventHandlers)
            {
                await eventHandler.Handle(_event, _ct);
            }
        }
    }
}
