using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IJsonQueryProvider : IProvider
{
    /// <summary>
    /// Writes the provider's results with System.Text.Json instead of Newtonsoft.Json.
    /// </summary>
    bool UseSystemJson { get; }

    IAsyncEnumerable<JToken> FetchQuery(string query);

    /// <summary>
    /// The provider's built-in results, each under its own type.
    /// </summary>
    IAsyncEnumerable<(string key, JToken content)> FetchProviderSpecific();
}
