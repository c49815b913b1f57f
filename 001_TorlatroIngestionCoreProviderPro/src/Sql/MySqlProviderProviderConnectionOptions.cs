/*
 * Holds MySQL connection settings and turns them into a case-insensitive map of connection-string
 * keywords. Fixed fields go in first, then any optional settings, and SslMode=Preferred last.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MySqlProviderProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
    {
        public string Server { get; set; } = string.Empty;

        public string Port { get; set; }

        public string User { get; set; }

        [SensitiveInfo] public string Password { get; set; }

        public string Database { get; set; }

        public int? ConnectionTimeout { get; set; }

        public int CommandTimeout { get; set; }

        public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

        public CaseInsensitiveDictionary GetConnectionStringProperties()
        {
            var result = new CaseInsensitiveDictionary();
            result.AddNotNull(nameof(Server), Server);
            result.AddNotNull(nameof(Port), Port);
            // The User property goes in under the "Username" keyword, not under its own name.
            result.AddNotNull("Username", User);
            result.AddNotNull(nameof(Password), Password);
            result.AddNotNull(nameof(Database), Database);
            // The property is nullable, so an unset timeout reaches AddNotNull as null rather than
            // as zero.
            result.AddNotNull(nameof(ConnectionTimeout), ConnectionTimeout);

            if (OptionalSettings != null)
                foreach (var optionalSettings in OptionalSettings)
                    result.AddNotNull(optionalSettings.Key, optionalSettings.Value);

            // This is added after the optional settings. Keys compare case-insensitively, so an
            // optional "sslmode" entry hits the same key, and which value is kept depends on how
            // AddNotNull treats a key that already exists.
            result.AddNotNull("SslMode", "Preferred");

            return result;
        }
    }
}
