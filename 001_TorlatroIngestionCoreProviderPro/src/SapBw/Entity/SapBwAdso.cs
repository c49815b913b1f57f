/*
 * Holds one ADSO's metadata as init-only strings and flattens it into a row of eight values in
 * declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>AdvancedDSO (ADSO) — the BW/4HANA data-flow backbone object
    /// (RSDADSO) — with its model type and variant.</summary>
    public sealed class SapBwAdso : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string ModelType { get; init; }
        public string Variant { get; init; }
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        /// <summary>
        /// ModelType and Variant sit fifth and sixth; an unset property stays null in the array, so
        /// the row always has eight entries.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, ModelType, Variant, ObjectVersion, WebUrl };
        }
    }
}
