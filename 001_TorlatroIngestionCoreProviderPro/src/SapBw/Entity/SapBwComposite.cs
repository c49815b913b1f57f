/*
 * Describes one CompositeProvider as init-only strings and flattens it into a seven-value row in
 * declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>CompositeProvider (MultiProvider / HybridProvider, RSCPROV) — a
    /// union view over other InfoProviders/ADSOs.</summary>
    public sealed class SapBwComposite : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Combination type (union / hybrid / planning).</summary>
        public string CombinationType { get; init; }
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        /// <summary>
        /// CombinationType sits fifth, between Description and ObjectVersion; any unset property
        /// becomes a null slot, so the row always has seven entries.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, CombinationType, ObjectVersion, WebUrl };
        }
    }
}
