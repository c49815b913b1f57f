using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IJsonProvider : IProvider
{
    /// <summary>
    /// Streams the results, each under its key; one key may come several times.
    /// </summary>
    IAsyncEnumerable<(string Key, JToken Data)> FetchData();
}
