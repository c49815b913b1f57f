using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A BEx analysis query (RSZCOMPIC.COMPUID). Usage columns are empty
    /// when no usage statistics are available.</summary>
    public sealed class SapBwQuery : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>RSZCOMPIC.COMPUID.</summary>
        public string CompUid { get; init; }
        public string QueryType { get; init; }
        public string InfoArea { get; init; }
        public string Author { get; init; }
        public string LastChangedBy { get; init; }
        public string CreatedDate { get; init; }
        public string ChangedDate { get; init; }
        public string ObjectVersion { get; init; }
        /// <summary>Number of executions — empty when statistics collection is off.</summary>
        public string ExecutionCount { get; init; }
        public string DistinctUsers { get; init; }
        public string LastUsedDate { get; init; }
        /// <summary>Average runtime in seconds.</summary>
        public string AvgRuntimeSec { get; init; }
        /// <summary>External query name, distinct from the uid.</summary>
        public string TechnicalName { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Eighteen positional columns; the usage columns come after ObjectVersion and before
            // TechnicalName.
            return new object[]
            {
                UniqueId, ParentKey, Name, Description, CompUid, QueryType,
                InfoArea, Author, LastChangedBy, CreatedDate, ChangedDate, ObjectVersion,
                ExecutionCount, DistinctUsers, LastUsedDate, AvgRuntimeSec, TechnicalName, WebUrl
            };
        }
    }
}
