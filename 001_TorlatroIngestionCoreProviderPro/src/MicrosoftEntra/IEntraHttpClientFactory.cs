/*
 * Builds an HttpClient from the given Microsoft Entra connection options.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;

public interface IEntraHttpClientFactory
{
    HttpClient Create(MicrosoftEntraConnectionOptions options);
}
