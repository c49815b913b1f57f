namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Bounds a single EventStore operation with a deadline.
/// Operations can still be cancelled by their caller-supplied token, but a
/// timeout token bounds the operation independently.
/// </summary>
public static class EventStoreDeadline
{
    public static async Task<T> Run<T>(
        Func<CancellationToken, Task<T>> call,
        TimeSpan timeout,
        string operation,
        CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the timeout, so one token covers
        // both and disposing it after return detaches from the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        // The call is started before the try so the catch can still observe the attempt it
        // abandons.
        var attempt = call(deadline.Token);

        try
        {
            // WaitAsync stops waiting when the deadline fires even if the call ignores its token;
            // the attempt itself keeps running.
            return await attempt.WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            ObserveAbandoned(attempt);

            // Caller-driven cancellation propagates untouched - only an
            // operation that hit its own deadline is reclassified as a timeout.
            if (ct.IsCancellationRequested)
                throw;

            // A 2.4s timeout prints as "2s" because of the n0 format.
            throw new TimeoutException(
                $"EventStore operation '{operation}' did not complete within {timeout.TotalSeconds:n0}s");
        }
    }

    /// <summary>
    /// Ensures a successful but abandoned subscribe attempt does not leak its
    /// subscription.
    /// </summary>
    public static Task<T> DisposeIfAbandoned<T>(
        Task<T> attempt,
        Func<T, IAsyncDisposable> resourceOf,
        CancellationToken attemptToken)
    {
        // The continuation runs whether the attempt succeeds, faults or is cancelled; only a
        // success after the token fired disposes, since nobody else then holds the result.
        attempt.ContinueWith(
            completed =>
            {
                if (completed.IsCompletedSuccessfully && attemptToken.IsCancellationRequested)
                    resourceOf(completed.Result).DisposeAsync().AsTask();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return attempt;
    }

    /// <summary>
    /// When the deadline fires, the caller stops observing the attempt. A
    /// disposed operation still attached to that attempt can then fault later;
    /// without observation the task owns the only reference and the runtime
    /// reports the exception as unobserved.
    /// </summary>
    private static void ObserveAbandoned(Task attempt)
    {
        // Reading Exception marks a faulted attempt as observed; successful and cancelled attempts
        // need nothing, so they are filtered out.
        attempt.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Adapts a non-generic call to the generic path so both share the same timeout and
    /// cancellation handling.
    /// </summary>
    public static Task Run(
        Func<CancellationToken, Task> call,
        TimeSpan timeout,
        string operation,
        CancellationToken ct)
        => Run<object?>(
            async token =>
            {
                await call(token);
                return null;
            },
            timeout,
            operation,
            ct);
}
