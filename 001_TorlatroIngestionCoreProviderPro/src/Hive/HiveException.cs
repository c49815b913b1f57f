using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Failure of a Hive metastore read; <see cref="IsRequestTimeout"/> marks failures
/// caused by a request timeout.
/// </summary>
public sealed class HiveException(string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Set when the underlying cause was a request timeout.
    /// </summary>
    public bool IsRequestTimeout { get; init; }
}
