/*
 * Declares an async source of the published public JWK list.
 */
using Torlatro.Ingestion.Core.Authentication;

namespace Torlatro.Ingestion.Core.Migration;

public interface IPublishedJwks
{
    Task<IReadOnlyList<PublicJwkVm>> Get();
}
