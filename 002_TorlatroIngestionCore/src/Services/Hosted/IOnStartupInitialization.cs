/*
 * Declares a startup initialization step that takes an optional cancellation token.
 */
namespace Torlatro.Ingestion.Core.Services.Hosted;

public interface IOnStartupInitialization
{
    Task Initialize(CancellationToken ct = default);
}
