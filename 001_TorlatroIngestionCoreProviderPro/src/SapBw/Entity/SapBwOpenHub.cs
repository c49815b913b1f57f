/*
 * Describes an OpenHubDestination as init-only strings and flattens it into a seven-value row in
 * declared order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>An OpenHubDestination — downstream extraction endpoint
    /// (flat file, RDBMS table or datamart).</summary>
    public sealed class SapBwOpenHub : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        public string DestinationType { get; init; }
        public string DestinationSubtype { get; init; }
        public string SourceSystem { get; init; }

        /// <summary>
        /// DestinationType, DestinationSubtype and SourceSystem fill the last three slots; unset
        /// properties stay null, keeping the row at seven entries.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, DestinationType, DestinationSubtype, SourceSystem };
        }
    }
}
