using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A process chain (RSPC_CHAIN) — scheduled orchestration that loads
    /// InfoProviders.</summary>
    public sealed class SapBwProcessChain : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Chain status: active vs inactive.</summary>
        public string ChainStatus { get; init; }
        public string IsActive { get; init; }
        public string LastChangedBy { get; init; }
        public string CreatedDate { get; init; }
        public string Application { get; init; }
        public string ScheduleType { get; init; }
        public string SchedulePeriod { get; init; }
        /// <summary>Next scheduled start; empty when never scheduled.</summary>
        public string NextStart { get; init; }
        /// <summary>Number of process steps.</summary>
        public string StepCount { get; init; }

        public object[] ToRow()
        {
            // Thirteen positional columns; NextStart and StepCount are strings, not numbers.
            return new object[] { UniqueId, ParentKey, Name, Description, ChainStatus, IsActive, LastChangedBy, CreatedDate, Application, ScheduleType, SchedulePeriod, NextStart, StepCount };
        }
    }
}
