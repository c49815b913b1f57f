using Torlatro.Ingestion.Communication.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
///     Admits released events with bounded concurrency. At most one event of a partition runs at
///     a time, at most one Heavy operation runs at a time, and the number of running events is
///     limited by <see cref="IConcurrencyLimitProvider" />, read on every admission.
/// </summary>
public sealed class ConcurrentEventDispatcher
{
    /// <summary>
    ///     Upper bound of the hand-off between the event reader and this admission stage:
    ///     <see cref="Queue" /> backpressures the reader once the stage holds this many events that
    ///     are waiting for admission.
    /// </summary>
    private const int PendingCap = 32;

    /// <summary>
    /// Receives the number of every event whose work returned true and was not cut short by
    /// shutdown.
    /// </summary>
    private readonly InFlightTracker _tracker;

    private readonly IConcurrencyLimitProvider _limits;

    private readonly ILogger _logger;

    /// <summary>
    /// Runs after each release, outside the lock, on the dispatch task itself, so DrainAsync also
    /// waits for it.
    /// </summary>
    private readonly Func<Task>? _onReleased;

    private readonly List<PendingDispatch> _pending = [];

    /// <summary>
    /// Partitions with an event running; a pending event of one of these partitions is skipped
    /// until it is released.
    /// </summary>
    private readonly HashSet<string> _activePartitions = [];

    // Running task of each partition still in this stage, awaited by WaitForPrefix.
    private readonly Dictionary<string, Task> _partitionTails = [];

    /// <summary>
    /// Holds every launched task until a later release or drain pass prunes it once it has
    /// completed.
    /// </summary>
    private readonly List<Task> _runningTasks = [];

    private readonly Lock _lock = new();

    private int _running;

    /// <summary>
    /// Only one Heavy dispatch can run, so a single flag is enough to exclude others.
    /// </summary>
    private bool _heavyRunning;

    /// <summary>
    /// Replaced and completed on every release. Waiters take the current task under the lock, so no
    /// signal between their check and their await is lost.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Cleared once the drain begins: Queue still accepts events but no longer admits them.
    private bool _admitting = true;

    /// <summary>
    ///     <paramref name="limits" /> is read on every admission, so a changed limit takes effect
    ///     without a restart.
    /// </summary>
    public ConcurrentEventDispatcher(
        InFlightTracker tracker,
        IConcurrencyLimitProvider limits,
        ILogger logger,
        Func<Task>? onReleased = null)
    {
        _tracker = tracker;
        _limits = limits;
        _logger = logger;
        _onReleased = onReleased;
    }

    /// <summary>
    ///     Number of events released into the stage and still awaiting admission.
    /// </summary>
    public int PendingCount
    {
        get
        {
            using var scope = _lock.EnterScope();
            return _pending.Count;
        }
    }

    /// <summary>
    ///     Releases an event for admission when the stage has room. Resolves when it is released,
    ///     holding the reader while <see cref="PendingCap" /> events are awaiting admission, so
    ///     events are never read and held in memory faster than they are admitted.
    /// </summary>
    public async Task Queue(
        ulong eventNumber,
        DispatchDescriptor descriptor,
        Func<CancellationToken, Task<bool>> work,
        CancellationToken ct)
    {
        while (true)
        {
            Task waitTask;
            using (var scope = _lock.EnterScope())
            {
                if (_pending.Count < PendingCap)
                {
                    _pending.Add(new PendingDispatch(eventNumber, descriptor, work));
                    // Admit runs on the caller's thread under the lock, so admission is fixed by
                    // the time Queue returns.
                    Admit(ct);

                    return;
                }

                waitTask = _changed.Task;
            }

            // Cancellation throws from here, and the event is then never added to the pending
            // list.
            await waitTask.WaitAsync(ct);
        }
    }

    /// <summary>
    ///     Waits for every event held under <paramref name="prefix" />: released but not yet
    ///     admitted, or admitted but not yet finished. A failed handler still counts as finished.
    /// </summary>
    public async Task WaitForPrefix(string prefix, CancellationToken ct)
    {
        while (true)
        {
            Task[] tails;
            Task waitTask;
            using (var scope = _lock.EnterScope())
            {
                var waitingForAdmission = _pending.Any(dispatch =>
                    dispatch.Descriptor.PartitionKey.StartsWith(prefix, StringComparison.Ordinal));

                // A partition still has a tail after its event has finished but before Release has
                // removed it, so waiting on the tails cannot return early.
                tails = _partitionTails
                    .Where(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(entry => entry.Value)
                    .ToArray();

                if (!waitingForAdmission && tails.Length == 0)
                {
                    return;
                }

                waitTask = _changed.Task;
            }

            if (tails.Length > 0)
            {
                // Tails are awaited outside the lock because Release needs the lock to finish. The
                // loop then rechecks, since pending events of the prefix may have been admitted in
                // the meantime.
                await Task.WhenAll(tails).WaitAsync(ct);
            }
            else
            {
                await waitTask.WaitAsync(ct);
            }
        }
    }

    /// <summary>
    ///     Called when the local subscription ends, ahead of the in-flight drain: admission
    ///     stops, so every event still running finishes without starting more.
    /// </summary>
    public void StopAdmitting()
    {
        using var scope = _lock.EnterScope();
        _admitting = false;
    }

    /// <summary>
    ///     Waits until every started dispatch work and its tracker release have run. Each round
    ///     takes the currently running tasks under the lock and awaits exactly those, because a
    ///     release may admit further work.
    /// </summary>
    public async Task DrainAsync()
    {
        while (true)
        {
            Task[] running;
            using (var scope = _lock.EnterScope())
            {
                // Completed tasks are pruned first so that a finished round cannot be returned a
                // second time.
                _runningTasks.RemoveAll(task => task.IsCompleted);
                running = _runningTasks.ToArray();
            }

            if (running.Length == 0)
            {
                return;
            }

            // A faulted task would make this throw, but Execute catches every handler exception,
            // so the tasks normally complete successfully.
            await Task.WhenAll(running);
        }
    }

    // Caller holds _lock. Admission re-runs after every released event and after every finished
    // dispatch, keeping it maximal: no pending event waits while the slots, the partition guard and
    // the heavy exclusion permit running an admissible one. Heavy excludes further Heavy work until
    // it finishes.
    private void Admit(CancellationToken ct)
    {
        // Read once per call; a finished dispatch re-admits under the same lock, so the latest
        // configured level wins.
        var limit = 1 + Math.Max(0, _limits.LightSlots());

        while (_admitting)
        {
            // Example: with LightSlots() = 3 the limit is 4; a zero or negative value still leaves
            // 1 slot.
            var admissible = FirstAdmissible(limit);
            if (admissible is null)
            {
                return;
            }

            // Only the chosen entry is removed, so events passed over keep their place in FIFO
            // order for the next pass.
            _pending.Remove(admissible);
            Launch(admissible, ct);
        }
    }

    // FIFO order preserved among the events admitted. A Heavy operation takes no new slot once
    // another Heavy operation is running; everything else runs free.
    private PendingDispatch? FirstAdmissible(int limit)
    {
        if (_running >= limit)
        {
            return null;
        }

        // An earlier event blocked by its partition or by the Heavy rule does not hold back later
        // events of other partitions.
        return _pending.FirstOrDefault(candidate =>
            (candidate.Descriptor.Cost != DispatchCost.Heavy || !_heavyRunning) &&
            !_activePartitions.Contains(candidate.Descriptor.PartitionKey));
    }

    private void Launch(PendingDispatch dispatch, CancellationToken ct)
    {
        _running++;
        if (dispatch.Descriptor.Cost == DispatchCost.Heavy)
        {
            _heavyRunning = true;
        }

        _activePartitions.Add(dispatch.Descriptor.PartitionKey);

        // Each partition dispatches on its own task even when admitted in one pass, which allows
        // events of different partitions to run simultaneously.
        var task = Task.Run(() => Execute(dispatch, ct), CancellationToken.None);
        _partitionTails[dispatch.Descriptor.PartitionKey] = task;
        _runningTasks.Add(task);
    }

    private async Task Execute(PendingDispatch dispatch, CancellationToken ct)
    {
        // Only a settled dispatch may feed the tracker's completed counter.
        var completed = false;
        try
        {
            // A false result, an exception or a shutdown all leave completed false, and the
            // tracker is then not told.
            completed = await dispatch.Work(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown interrupted the work: the event stays uncompleted and redelivers instead of
            // being skipped.
            _logger.LogInformation(
                "Concurrent dispatch of event #{EventNumber} interrupted by shutdown; left uncompleted so EventStore redelivers it",
                dispatch.EventNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Concurrent dispatch of event #{EventNumber} failed: {ExceptionMessage}",
                dispatch.EventNumber, ex.Message);
        }
        finally
        {
            Release(dispatch, completed, ct);
        }

        if (_onReleased is null)
        {
            return;
        }

        // The callback runs inside the task the drain waits for, so it counts toward the drain.
        try
        {
            await _onReleased();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-dispatch callback failed after event #{EventNumber}: {ExceptionMessage}",
                dispatch.EventNumber, ex.Message);
        }
    }

    // Frees the slot and the partition guard, notifies the waiter so the now-ready events are
    // admitted and re-evaluates admission.
    private void Release(PendingDispatch dispatch, bool completed, CancellationToken ct)
    {
        using (var scope = _lock.EnterScope())
        {
            _running--;
            if (dispatch.Descriptor.Cost == DispatchCost.Heavy)
            {
                _heavyRunning = false;
            }

            // The caller's own task is still running here and stays listed. It is pruned by a
            // later release or by DrainAsync.
            _runningTasks.RemoveAll(task => task.IsCompleted);

            _activePartitions.Remove(dispatch.Descriptor.PartitionKey);
            _partitionTails.Remove(dispatch.Descriptor.PartitionKey);

            // Shutdown interrupts release the slot above but keep the completed counter untouched.
            if (completed && !ct.IsCancellationRequested)
            {
                _tracker.Complete(dispatch.EventNumber);
            }

            var changed = _changed;
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            changed.TrySetResult();

            // Admitting from here frees the slot and immediately starts the next admissible event
            // on the releasing thread.
            Admit(ct);
        }
    }

    private sealed record PendingDispatch(
        ulong EventNumber,
        DispatchDescriptor Descriptor,
        Func<CancellationToken, Task<bool>> Work);
}
