/*
 * Holds the Vertica connection settings and flattens them into name/value pairs: first the fixed
 * connection settings, then any optional settings. The caller builds a connection string from
 * these pairs.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed class VerticaProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    public string Host { get; set; } = string.Empty;
    public string? Port { get; set; }
    public string? User { get; set; }

    [SensitiveInfo]
    public string? Password { get; set; }

    public string? Database { get; set; }

    public int? ConnectionTimeout { get; set; }

    public int CommandTimeout { get; set; }

    public string? SslMode { get; set; }
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }

    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        var properties = new CaseInsensitiveDictionary();

        properties.AddNotNull(nameof(Host), Host);
        properties.AddNotNull(nameof(Port), Port);
        properties.AddNotNull(nameof(User), User);
        properties.AddNotNull(nameof(Password), Password);
        properties.AddNotNull(nameof(Database), Database);
        properties.AddNotNull(nameof(ConnectionTimeout), ConnectionTimeout);
        // The key is written as SSLMode rather than the property name SslMode.
        properties.AddNotNull("SSLMode", SslMode);
        // A fixed label is added on every call, whatever the other settings hold.
        properties.AddNotNull("Label", "torlatro-ingestion");

        // Optional settings are added after the built-in keys, each through the same AddNotNull
        // call.
        if (OptionalSettings is not null)
            foreach (var (key, value) in OptionalSettings)
                properties.AddNotNull(key, value);

        return properties;
    }
}
