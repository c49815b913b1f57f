namespace Torlatro.Ingestion.Shared.Common;

/// <summary>
/// Ambient correlation carrier for the current ingestion scope.
/// </summary>
public interface IIngestionCorrelationContext
{
    /// <summary>
    /// Correlation id of the current initiating scope, or <c>null</c> when none
    /// is in force. Read-only accessor; use <see cref="Set"/> or
    /// <see cref="GetOrCreate"/> to mutate.
    /// </summary>
    Guid? Current { get; }

    /// <summary>True when a correlation id is in force for the current scope.</summary>
    bool HasValue { get; }

    /// <summary>
    /// Forces the current ambient value to <paramref name="correlationId"/>.
    /// Called by entry points that already know the value
    /// (HTTP middleware reading the wire header, batch dispatchers stamping
    /// in-scope iterations).
    /// </summary>
    void Set(Guid correlationId);

    /// <summary>
    /// Returns the current correlation id, generating a fresh <see cref="Guid"/>
    /// and stamping it ambient only when none is currently in scope.
    /// </summary>
    Guid GetOrCreate();
}
