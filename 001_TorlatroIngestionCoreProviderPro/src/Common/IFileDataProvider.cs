/*
 * Declares a provider that streams the rows each query returns as object arrays.
 */
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IFileDataProvider : IProvider
{
    IAsyncEnumerable<object[]> FetchQuery(QueryRequest query);
}
