using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IJsonLiteQueryProvider : IJsonLiteProvider
{
    /// <summary>
    /// The queries FetchDataFromApis runs; set before it is called.
    /// </summary>
    void SetQueries(IReadOnlyCollection<QueryRequest> queries);
}
