/*
 * Carries init-only connection settings for the older Databricks provider: an API URL, optional
 * proxy details, and client-id/secret or token credentials.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld
{
    /// <param name="ApiUrl">Databricks Discover has no support for proxy settings so it currently also ignores them</param>
    public sealed class DatabricksOldConnectionOptions : ConnectionOptionsBase
    {
        public string ApiUrl { get; init; } = string.Empty;

        /// <summary>
        /// Proxy values have no default and stay null when unset; ProxyBypassOnLocal is nullable so
        /// that unset differs from false.
        /// </summary>
        public string ProxyProtocol { get; init; }

        public string ProxyHost { get; init; }

        public string ProxyPort { get; init; }

        public bool? ProxyBypassOnLocal { get; init; }

        public string ClientId { get; init; } = string.Empty;

        [SensitiveInfo]
        public string Secret { get; init; } = string.Empty;

        [SensitiveInfo]
        public string AuthToken { get; init; } = string.Empty;
    }
}
