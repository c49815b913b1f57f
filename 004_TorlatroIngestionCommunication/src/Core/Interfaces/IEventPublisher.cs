/*
 * Publishes a single event or a batch of events to a named stream, with an optional event type
 * key.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Collections.Generic;
using System.Threading.Tasks;

public interface IEventPublisher
{
    Task Publish<TEvent>(string streamName, TEvent @event, string? eventTypeKey = null) where TEvent : IEvent;
    Task Publish<TEvent>(string streamName, IReadOnlyCollection<TEvent> events, string? eventTypeKey = null)
        where TEvent : IEvent;
}
