/*
 * Decides whether a property name denotes a secret and supplies the mask text written in its
 * place.
 */
namespace Torlatro.Ingestion.Shared.Logging
{
    public static class SecretNames
    {
        public const string Mask = "*****";

        /// <summary>
        /// Case-insensitive substring test against the fragments, so "dbPassword" and
        /// "ApiTokenHeader" both count as secret.
        /// </summary>
        public static bool IsSecret(string name)
        {
            foreach (var fragment in SecretNameFragments)
            {
                if (name.Contains(fragment, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static readonly string[] SecretNameFragments =
        [
            "password", "pwd", "secret", "token", "apikey", "api_key",
            "connectionstring", "connection_string", "credential",
            "privatekey", "private_key", "passphrase", "accesskey",
            "access_key", "secretkey", "serviceaccountkey", "sslkey", "clientkey",
        ];
    }
}
