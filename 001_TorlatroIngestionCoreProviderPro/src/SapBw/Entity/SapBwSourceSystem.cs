/*
 * Holds a source system's key, parent key, name and description as init-only strings; ToRow emits
 * them as a four-value row in that order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A source system feeding BW via DataSources.</summary>
    public sealed class SapBwSourceSystem : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }

        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description };
        }
    }
}
