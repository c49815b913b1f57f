/*
 * Holds an InfoArea's key, parent key, name, description and link as init-only strings, which
 * ToRow emits as a five-value row in that order, with unset ones as nulls.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A BW InfoArea (semantic-layer folder grouping, RSDAREA).</summary>
    public sealed class SapBwInfoArea : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, WebUrl };
        }
    }
}
