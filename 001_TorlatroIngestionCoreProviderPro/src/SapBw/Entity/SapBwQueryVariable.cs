/*
 * Holds a query variable's identity, technical name, InfoArea, authorship and change dates as
 * init-only strings and flattens them into an eleven-value row in declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A query variable (input-ready, authorization or customer-exit
    /// variable) defined or used by a query.</summary>
    public sealed class SapBwQueryVariable : IRowable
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
        /// CompUid sits fifth and TechnicalName sixth; an unset property becomes a null slot rather
        /// than shortening the row.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, CompUid, TechnicalName, InfoArea, Author, LastChangedBy, CreatedDate, ChangedDate };
        }
    }
}
