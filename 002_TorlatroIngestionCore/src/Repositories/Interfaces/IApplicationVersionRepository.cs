/*
 * Declares a lookup of an application version by its major and minor number pair.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IApplicationVersionRepository
{
    Task<ApplicationVersion?> Get((int Major, int Minor) version, bool throwIfNotFound = true);
}
