namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

/// <summary>
/// The OpenLineage path was configured but its source is unusable — the
/// folder doesn't exist or isn't readable. Thrown (not warned-and-skipped)
/// because quietly loading nothing is the same silent data loss as the
/// ephemeral-sink problem this overlay exists to solve: the user pointed
/// us at a place and we'd rather they hear that it's wrong.
/// </summary>
public sealed class DatabricksLineageSourceException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message; there is no inner exception.
    /// </summary>
    public DatabricksLineageSourceException(string message) : base(message) { }
}
