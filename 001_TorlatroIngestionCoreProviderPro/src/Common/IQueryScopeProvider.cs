namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IQueryScopeProvider
{
    /// <summary>
    /// Restricts the query text to the given database or schema scope.
    /// </summary>
    string ScopeQuery(string queryText, string database);
}
