/*
 * Holds Teradata connection settings and maps them onto connection-string keys.
 * GetConnectionStringProperties adds each fixed setting under its key, sets the session character
 * set to UTF8 and then adds any OptionalSettings entries. The provider copies the result into a
 * connection string builder.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;

// ReSharper disable once CheckNamespace
namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed class TeradataSqlProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    public string Port { get; set; }

    public string User { get; set; }

    [SensitiveInfo]
    public string Password { get; set; }

    public string Database { get; set; }

    public int? ConnectionTimeout { get; set; }

    /// <summary>
    /// Non-nullable with a default of 0, so Command Timeout is handed on as 0 unless it is set.
    /// </summary>
    public int CommandTimeout { get; set; } = 0;

    public string AuthenticationMechanism { get; set; }

    public string Server { get; set; } = String.Empty;

    public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        var properties = new CaseInsensitiveDictionary();
        properties.AddNotNull("Data Source", Server);
        properties.AddNotNull("Port Number", Port);
        properties.AddNotNull("User ID", User);
        properties.AddNotNull("Password", Password);
        properties.AddNotNull("Database", Database);
        properties.AddNotNull("Authentication Mechanism", AuthenticationMechanism);
        properties.AddNotNull("Connection Timeout", ConnectionTimeout);
        properties.AddNotNull("Command Timeout", CommandTimeout);
        // The character set is fixed here and not taken from any property.
        properties.AddNotNull("Session Character Set", "UTF8");

        if (OptionalSettings != null)
        {
            // Optional settings are added after the fixed keys. Because the dictionary ignores
            // case, a key such as "port number" names the same entry as Port Number.
            foreach (var kvp in OptionalSettings)
            {
                properties.AddNotNull(kvp.Key, kvp.Value);
            }
        }

        return properties;
    }
}
