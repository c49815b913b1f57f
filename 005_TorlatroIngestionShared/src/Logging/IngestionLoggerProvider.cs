/*
 * Caches one logger per ingestion id, created lazily by the injected factory. When the provider is
 * disposed, it disposes each cached logger that implements IDisposable.
 */
using System;
using System.Collections.Concurrent;

namespace Torlatro.Ingestion.Shared.Logging
{
    public sealed class IngestionLoggerProvider: IDisposable
    {
        private readonly Func<int, IIngestionLogger> _factory;

        public IngestionLoggerProvider(Func<int, IIngestionLogger> factory)
        {
            _factory = factory;
        }

        private readonly ConcurrentDictionary<int, IIngestionLogger> _bag = new();

        public IIngestionLogger Get(int ingestionId)
        {
            IIngestionLogger SingleInstanceFactory(int _) => _factory(ingestionId);

            // Under concurrent first calls, GetOrAdd may run the factory more than once, but only
            // one logger is kept.
            return _bag.GetOrAdd(ingestionId, SingleInstanceFactory);
        }

        public void Dispose()
        {
            foreach (var logger in _bag.Values)
            {
                (logger as IDisposable)?.Dispose();
            }

            _bag.Clear();
        }
    }
}
