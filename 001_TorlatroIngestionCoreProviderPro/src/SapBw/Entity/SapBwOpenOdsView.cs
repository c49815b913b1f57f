/*
 * Holds an OpenODS view's identity and InfoArea as init-only strings; ToRow returns a five-value
 * row in declared order, leaving any unset property as null.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>An OpenODS view — the layer for exposing non-BW tables as BW
    /// InfoProviders.</summary>
    public sealed class SapBwOpenOdsView : IRowable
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
