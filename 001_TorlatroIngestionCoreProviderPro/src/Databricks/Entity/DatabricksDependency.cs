/*
 * Describes one edge between two object keys, with optional notebook keys carried alongside.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksDependency : IRowable
{
    public string FromObjectKey { get; init; }

    public string ToObjectKey { get; init; }

    /// <summary>Read-path source linkage, kept off the dependency row.</summary>
    public string FromNotebookKey { get; init; }

    public string ToNotebookKey { get; init; }

    /// <summary>
    /// Example: keys "a" and "b" give "a|#|b".
    /// </summary>
    public string UniqueId => $"{FromObjectKey}|#|{ToObjectKey}";

    /// <summary>
    /// Only the two object keys go into the row.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { FromObjectKey, ToObjectKey };
    }
}
