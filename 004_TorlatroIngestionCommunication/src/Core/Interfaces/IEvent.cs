namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
/// Marks a type that travels through the event store.
/// </summary>
public interface IEvent
{
}
