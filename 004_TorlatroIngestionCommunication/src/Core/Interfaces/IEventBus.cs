/*
 * Publishes an untyped event object, passing its runtime type and metadata explicitly.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Threading;
using System.Threading.Tasks;

public interface IEventBus
{
    Task Publish(object @event, System.Type type, EventMetadata eventMetadata, CancellationToken ct);
}
