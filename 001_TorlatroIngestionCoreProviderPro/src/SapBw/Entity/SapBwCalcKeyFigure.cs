/*
 * Carries a calculated key figure's identity, authorship and change dates as init-only strings and
 * turns them into an eleven-value row in declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A calculated key figure exposed as an analytical measure in a part
    /// of the model.</summary>
    public sealed class SapBwCalcKeyFigure : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>RSZCOMPIC.COMPUID.</summary>
        public string CompUid { get; init; }
        public string TechnicalName { get; init; }
        public string InfoArea { get; init; }
        public string Author { get; init; }
        public string LastChangedBy { get; init; }
        public string CreatedDate { get; init; }
        public string ChangedDate { get; init; }

        /// <summary>
        /// The array keeps one slot per property in declaration order, with CompUid fifth; unset
        /// properties yield null slots, so the row length stays eleven.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, CompUid, TechnicalName, InfoArea, Author, LastChangedBy, CreatedDate, ChangedDate };
        }
    }
}
