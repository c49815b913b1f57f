/*
 * Declares three internal enums nested in the partial BigQueryOperation class; with no explicit
 * values, their members number from zero in declaration order.
 */
using Torlatro.Ingestion.Core.Provider.Interface;

namespace Torlatro.Ingestion.Core.Provider.Operation
{
    public sealed partial class BigQueryOperation : IIngestionOperation
    {
        internal enum CarryOver
        {
            Kept,
            NotPossible,
            CapReached,
        }

        internal enum DatasetSkipOutcome
        {
            Kept,
            NotScannedBefore,
            NotKept,
            MissingUntilNextRun,
        }

        /// <summary>
        /// Empty is zero, so an unset DegradeOutcome reads as Empty.
        /// </summary>
        internal enum DegradeOutcome
        {
            Empty,
            Kept,
            MissingUntilNextRun,
            NotKept,
            NoLongerKept,
        }
    }
}
