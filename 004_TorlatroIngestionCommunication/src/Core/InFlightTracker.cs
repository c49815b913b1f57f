using System.Collections.Generic;
using System.Threading;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Computes the contiguous-prefix checkpoint of a concurrent subscription.
///
/// A concurrent (non-pinned) subscription dispatches events to concurrent slots, so they finish
/// out of order: event 12289 can complete while 12287 is still retrying. Advancing the checkpoint
/// to each completed event corrupts gap detection if 12287 later fails — it is permanently
/// skipped while the checkpoint already sits past it, and emitted events stop flowing.
///
/// The checkpoint therefore tracks the contiguous completed prefix: the highest event n such that
/// every event up to and including n has completed. It never advances past an unfinished event, so
/// 12287 pins the in-memory checkpoint until it completes; if the process exits first, the
/// persisted checkpoint stays below it and startup gap detection still reports it.
/// </summary>
public sealed class InFlightTracker
{
    private readonly Lock _lock = new();
    private readonly SortedSet<ulong> _inFlight = new();
    private readonly HashSet<ulong> _completedAboveLowWater = new();
    private ulong? _highestCompleted;

    /// <summary>Registers an event dispatched to a handler. Holds the checkpoint below it until Complete.</summary>
    public void Start(ulong eventNumber)
    {
        using var scope = _lock.EnterScope();
        _inFlight.Add(eventNumber);
    }

    /// <summary>Retires a handled event and releases the checkpoint past it once the in-flight prefix clears.</summary>
    public void Complete(ulong eventNumber)
    {
        using var scope = _lock.EnterScope();
        // Complete for an event that was never started still records it as completed.
        _inFlight.Remove(eventNumber);

        if (_highestCompleted is null || eventNumber > _highestCompleted.Value)
        {
            _highestCompleted = eventNumber;
        }

        _completedAboveLowWater.Add(eventNumber);
        Prune();
    }

    /// <summary>
    /// Whether an event is still outstanding — started but not yet completed, or completed above
    /// the checkpoint.
    /// </summary>
    public bool IsTracked(ulong eventNumber)
    {
        using var scope = _lock.EnterScope();
        return _inFlight.Contains(eventNumber) || _completedAboveLowWater.Contains(eventNumber);
    }

    /// <summary>
    /// The highest event number safe to persist: just below the lowest event still in flight, or the
    /// highest fully-completed event when nothing is in flight. Null while there is no lower bound
    /// yet (nothing in flight and nothing completed, or an in-flight event #0 with no floor).
    /// </summary>
    public ulong? Checkpoint
    {
        get
        {
            using var scope = _lock.EnterScope();
            return CheckpointUnlocked();
        }
    }

    private ulong? CheckpointUnlocked()
    {
        if (_inFlight.Count == 0)
        {
            return _highestCompleted;
        }

        var overall = _inFlight.Min;
        // When event 0 is in flight there is no event below it that could be saved, so the result
        // is null rather than wrapping around.
        return overall > 0 ? overall - 1 : null;
    }

    /// <summary>
    /// Drops completed events at or below the checkpoint. They can never pin it again, and without
    /// pruning a churning subscriber would accumulate one entry per event ever handled.
    /// </summary>
    private void Prune()
    {
        if (CheckpointUnlocked() is not { } checkpoint)
        {
            return;
        }

        // Only entries at or below the checkpoint are dropped, so IsTracked stays true for
        // completed events above it. Example: with 5 in flight the checkpoint is 4, so a completed
        // 7 is kept.
        _completedAboveLowWater.RemoveWhere(number => number <= checkpoint);
    }
}
