namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System;

/// <summary>
/// Implemented by events that can be traced back to a triggering operation.
/// </summary>
public interface ICorrelatedEvent
{
    /// <summary>
    ///     Identifier used to group related events back to the operation that triggered them.
    /// </summary>
    Guid? CorrelationId { get; }
}
