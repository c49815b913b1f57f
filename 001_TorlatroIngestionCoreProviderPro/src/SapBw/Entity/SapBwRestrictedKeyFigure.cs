/*
 * Carries a restricted key figure's identity, authorship and change dates as init-only strings and
 * flattens them into an eleven-value row in declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A restricted key figure — a key figure filtered for a given part
    /// of the model.</summary>
    public sealed class SapBwRestrictedKeyFigure : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string CompUid { get; init; }
        public string TechnicalName { get; init; }
        public string InfoArea { get; init; }
        public string Author { get; init; }
        public string LastChangedBy { get; init; }
        public string CreatedDate { get; init; }
        public string ChangedDate { get; init; }

        /// <summary>
        /// The slot layout matches the property order, from UniqueId to ChangedDate; unset
        /// properties leave null slots, so every row has eleven entries.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, CompUid, TechnicalName, InfoArea, Author, LastChangedBy, CreatedDate, ChangedDate };
        }
    }
}
