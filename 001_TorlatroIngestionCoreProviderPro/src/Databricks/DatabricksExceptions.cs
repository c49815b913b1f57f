using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// Base for errors raised when an ingestion source is unavailable.
/// </summary>
public abstract class DatabricksSourceUnavailableException : Exception
{
    /// <summary>
    /// Only the sealed subclasses below can be raised; catching this base handles both denied
    /// access and missing features.
    /// </summary>
    protected DatabricksSourceUnavailableException(string message) : base(message)
    {
    }
}

/// <summary>
/// Access to the source was denied.
/// </summary>
public sealed class DatabricksAccessDeniedException : DatabricksSourceUnavailableException
{
    public DatabricksAccessDeniedException(string message) : base(message)
    {
    }
}

/// <summary>
/// The requested feature is not available on the source.
/// </summary>
public sealed class DatabricksFeatureNotAvailableException : DatabricksSourceUnavailableException
{
    /// <summary>
    /// Signals a source feature that is unavailable, as distinct from denied access.
    /// </summary>
    public DatabricksFeatureNotAvailableException(string message) : base(message)
    {
    }
}
