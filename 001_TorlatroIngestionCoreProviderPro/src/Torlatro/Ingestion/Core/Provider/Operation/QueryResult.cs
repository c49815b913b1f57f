/*
 * Defines the message sent on the progress channel for each written output.
 */
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Provider.Operation;

/// <summary>
/// In JsonRestQueryApiOperation, RunId holds the output index assigned by the file manager.
/// </summary>
public sealed record QueryResult(
    string MessageType,
    IReadOnlyCollection<(int RunId, string Path, IngestionDataType DataType)> Paths,
    QueryStatistics QueryStatistics);
