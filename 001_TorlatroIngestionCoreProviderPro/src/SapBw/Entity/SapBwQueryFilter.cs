/*
 * Carries one stored filter selection of a query as init-only strings and flattens it into a
 * nine-value row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A filter selection stored with a query: the filtered characteristic
    /// with its operator, sign and value.</summary>
    public sealed class SapBwQueryFilter : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string FilterCharacteristic { get; init; }
        public string FilterOperator { get; init; }
        public string FilterSign { get; init; }
        public string FilterValue { get; init; }
        public string WebUrl { get; init; }

        /// <summary>
        /// Order is identity first, then characteristic, operator, sign and value, then WebUrl;
        /// unset properties become null slots, so the row length stays nine.
        /// </summary>
        public object[] ToRow()
        {
            return new object[]
            {
                UniqueId, ParentKey, Name, Description,
                FilterCharacteristic, FilterOperator, FilterSign, FilterValue, WebUrl
            };
        }
    }
}
