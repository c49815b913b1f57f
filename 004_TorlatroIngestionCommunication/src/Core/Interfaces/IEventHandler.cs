/*
 * Handles one event; contravariant TEvent lets base-event handlers accept derived events.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Threading;
using System.Threading.Tasks;

public interface IEventHandler<in TEvent> where TEvent : IEvent
{
    Task Handle(TEvent ev, CancellationToken ct = default);
}
