/*
 * Middleware step given an event context and the next pipeline delegate to invoke.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Threading.Tasks;

public interface IEventHandlerMiddleware
{
    Task InvokeAsync(InputDelegate next, EventContext context);

    public delegate Task InputDelegate(EventContext context);
}
