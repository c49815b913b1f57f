/*
 * Holds an InfoSource's identity and InfoArea as init-only strings; ToRow returns them as a
 * five-value row in declared order, with unset ones as nulls.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>An InfoSource — the data-flow node between a DataSource and an
    /// InfoProvider.</summary>
    public sealed class SapBwInfoSource : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string InfoArea { get; init; }

        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, InfoArea };
        }
    }
}
