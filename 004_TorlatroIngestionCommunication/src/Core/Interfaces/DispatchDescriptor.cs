namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
/// Describes how a single event is dispatched — its stream (partition) key and its relative cost — independent of the payload's type.
/// </summary>
public sealed record DispatchDescriptor(string PartitionKey, DispatchCost Cost);
