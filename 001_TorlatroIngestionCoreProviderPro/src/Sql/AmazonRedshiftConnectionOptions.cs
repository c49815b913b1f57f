/*
 * Turns Redshift connection settings into a case-insensitive property set and then into an Npgsql
 * connection string. GetConnectionStringProperties fills the fixed keywords, with defaults for a
 * blank port or database, and then copies any optional settings. BuildConnectionString starts from
 * a builder preset to full certificate verification with pooling off, then assigns every collected
 * property onto it.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Redshift clusters listen on port 5439 by default, unlike PostgreSQL where 5432 is the standard port.
/// </summary>
public sealed class AmazonRedshiftConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    public const string DefaultDatabase = "dev";
    public const int DefaultPort = 5439;
    public string Server { get; set; } = string.Empty;
    public string? Port { get; set; }
    public string? User { get; set; }
    [SensitiveInfo]
    public string? Password { get; set; }
    public string? Database { get; set; }
    public int? ConnectionTimeoutSec { get; set; }
    public int QueryTimeoutSec { get; set; }
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }

    public Shared.CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        Shared.CaseInsensitiveDictionary props = new();
        props.AddNotNull("Host", Server);
        // A null, empty or whitespace Port falls back to DefaultPort, so Port = " " yields "5439";
        // any other text is passed on as written.
        props.AddNotNull("Port", string.IsNullOrWhiteSpace(Port) ? DefaultPort.ToString() : Port);
        props.AddNotNull("Username", User);
        props.AddNotNull("Password", Password);
        props.AddNotNull("Database", string.IsNullOrWhiteSpace(Database) ? DefaultDatabase : Database);
        props.AddNotNull("Timeout", ConnectionTimeoutSec);

        // Optional settings go in after the fixed keywords; a null dictionary adds nothing.
        if (OptionalSettings != null)
        {
            foreach (var item in OptionalSettings)
            {
                props.AddNotNull(item.Key, item.Value);
            }
        }

        return props;
    }

    public string BuildConnectionString()
    {
        var props = GetConnectionStringProperties();

        Npgsql.NpgsqlConnectionStringBuilder builder = new()
        {
            SslMode = Npgsql.SslMode.VerifyFull,
            Pooling = false
        };
        // The loop runs after the initializer, so a collected property that names the SSL mode or
        // pooling keyword replaces those presets.
        foreach (KeyValuePair<string, string> keyValue in props)
        {
            builder[keyValue.Key] = keyValue.Value;
        }

        return builder.ConnectionString;
    }
}
