/*
 * Holds one sample question and its SQL under a parent key; ToRow returns these four values in
 * declaration order.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksGenieSampleQuery : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }

    public string Question { get; init; }

    public string Sql { get; init; }

    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Question, Sql };
    }
}
