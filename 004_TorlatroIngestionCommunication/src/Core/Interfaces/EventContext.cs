/*
 * Pairs an event instance with a handler type.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public sealed record EventContext(IEvent Event, Type EventHandlerType);
