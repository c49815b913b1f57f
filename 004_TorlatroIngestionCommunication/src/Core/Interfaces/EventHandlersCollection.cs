/*
 * Read-only list of event-type/handler-type pairs; the source is copied at construction, so later
 * changes don't show.
 */
using System.Collections.ObjectModel;

namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public sealed class EventHandlersCollection : ReadOnlyCollection<(Type eventType, Type handlerType)>
{
    public EventHandlersCollection(IEnumerable<(Type eventType, Type handlerType)> items)
        : base(items.ToList())
    {
    }
}
