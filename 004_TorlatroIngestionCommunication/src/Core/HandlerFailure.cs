using System;
using System.Linq;
using Torlatro.Ingestion.Shared.Exceptions;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Classifies whether a handler exception is worth retrying (transient) or certain to
/// fail again (for example schema drift in the event JSON).
/// </summary>
public static class HandlerFailure
{
    public static bool IsRetryable(Exception exception)
    {
        switch (exception)
        {
            // Cancellation is never retried, even when it is nested inside other exceptions.
            case OperationCanceledException:
                return false;

            case AggregateException aggregate:
                // An aggregate is retryable only if every inner exception is; an empty aggregate
                // counts as retryable.
                return aggregate.InnerExceptions.All(IsRetryable);

            default:
                // The whole inner-exception chain is checked, so a transient wrapper around a JSON
                // failure is still permanent.
                return !IsPermanent(exception)
                    && (exception.InnerException is null || IsRetryable(exception.InnerException));
        }
    }

    private static bool IsPermanent(Exception exception)
    {
        return exception
            is ExceptionBase
                or ArgumentException
                or NotSupportedException
                or JsonException;
    }
}
