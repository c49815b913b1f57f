/*
 * Record holding a base URL, set by the constructor and replaceable in with-expressions through
 * init.
 */
namespace Torlatro.Ingestion.Shared.Query
{
    public sealed record IntegrationRuntimePackageSource(string BaseUrl)
    {
        private readonly string _baseUrl = BaseUrl;

        public string BaseUrl
        {
            get => _baseUrl;
            init => _baseUrl = value;
        }
    }
}
