/*
 * Declares an asynchronous, cancellable reload and a typed lookup restricted to IEnvConfiguration
 * types.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Torlatro.Ingestion.Shared.Environment
{
    public interface IEnvConfigurationProvider
    {
        Task ReloadAsync(CancellationToken ct = default);
        T Get<T>() where T : IEnvConfiguration;
    }
}
