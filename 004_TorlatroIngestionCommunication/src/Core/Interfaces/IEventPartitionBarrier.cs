namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
///     Opts an event handler into partition barrier ordering by supplying the event-type-name
///     prefix of the publish wave the event belongs to.
/// </summary>
public interface IEventPartitionBarrier<in TEvent> where TEvent : IEvent
{
    /// <summary>
    ///     Event-type-name prefix identifying the event's publish wave. Pure, synchronous and free
    ///     of shared mutable state.
    /// </summary>
    string BarrierPrefix(TEvent ev);
}
