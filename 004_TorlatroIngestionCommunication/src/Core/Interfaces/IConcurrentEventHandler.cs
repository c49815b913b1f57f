namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     A single event handler that opts into declared-cost concurrency by exposing
///     its partition key and its declared dispatch cost.
///     Inherits <see cref="IEventHandler{TEvent}.Handle" /> unchanged so existing non-concurrent
///     consumers need no source change.
/// </summary>
/// <typeparam name="TEvent">Event payload type, contravariant.</typeparam>
public interface IConcurrentEventHandler<in TEvent> : IEventHandler<TEvent> where TEvent : IEvent
{
    /// <summary>
    ///     Computes the deterministic partition key for the given event. Pure, synchronous and
    ///     free of shared mutable state.
    /// </summary>
    string PartitionKey(TEvent ev);

    /// <summary>
    ///     Asynchronously describes the declared cost of dispatching this event.
    /// </summary>
    /// <param name="ev">The event to describe.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<DispatchDescriptor> Describe(TEvent ev, CancellationToken ct);
}
