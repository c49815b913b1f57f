/*
 * Contract for a database provider that opens, can switch database, and streams a query's rows to
 * a callback as object arrays. Column metadata goes to a separate, optional callback.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;

namespace Torlatro.Ingestion.Core.Provider.Providers.Dbt;

public interface IDbDataProvider : IProvider
{
    bool IterateDatabases { get; }
    DatabaseProviderSettings Settings { get; }
    Task FetchQuery(string query, Func<object[], Task> setDataRow, Action<IReadOnlyCollection<Operation.OutputWriters.JsonMetadataColumn>>? setMetadata = null);
    Task ChangeDatabase(string databaseName);
    Task Open(CancellationToken ct = default);
    Task Close();
}
