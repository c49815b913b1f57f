using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Interface;

public interface IIngestionOperation
{
    /// <summary>
    /// Runs one extraction, writes a QueryResult per output to the progress channel and completes
    /// the channel when done.
    /// </summary>
    Task Run(IIngestionOperationInput input, OperationProgressWriter progressWriter);
}
