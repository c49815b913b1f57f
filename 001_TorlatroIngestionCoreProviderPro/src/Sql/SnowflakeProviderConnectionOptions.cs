/*
 * Holds the settings for one Snowflake connection and turns them into a driver connection string.
 * GetConnectionStringProperties maps each fixed setting to its Snowflake.Data keyword and then
 * appends OptionalSettings. BuildConnectionString feeds those pairs through
 * SnowflakeDbConnectionStringBuilder. QueryTimeoutSec stays out of the string;
 * SnowflakeSqlProvider applies it to each command instead.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Snowflake.Data.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public sealed class SnowflakeProviderConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    public string Account { get; set; } = string.Empty;
    public string? User { get; set; }

    [SensitiveInfo]
    public string? Password { get; set; }
    public string? Database { get; set; }
    public string? Warehouse { get; set; }
    public string? Role { get; set; }
    public int? ConnectionTimeoutSec { get; set; }
    /// <summary>
    /// Not part of the connection string: SnowflakeSqlProvider.CreateCommand copies it into each
    /// command's CommandTimeout, and the default 0 is passed on as is.
    /// </summary>
    public int QueryTimeoutSec { get; set; }
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }

    /// <summary>
    /// Keys are Snowflake.Data keywords; OptionalSettings come last and pass through as given.
    /// </summary>
    public CaseInsensitiveDictionary GetConnectionStringProperties()
    {
        CaseInsensitiveDictionary properties = new();
        properties.AddNotNull("account", Account);
        properties.AddNotNull("user", User);
        properties.AddNotNull("password", Password);
        properties.AddNotNull("db", Database);
        properties.AddNotNull("warehouse", Warehouse);
        properties.AddNotNull("role", Role);
        // Only the connect timeout travels in the connection string, under the driver's
        // connection_timeout keyword.
        properties.AddNotNull("connection_timeout", ConnectionTimeoutSec);

        // Extra settings are added after the fixed keys, with their keys and values unchanged.
        if (OptionalSettings is not null)
            foreach (var item in OptionalSettings)
            {
                properties.AddNotNull(item.Key, item.Value);
            }

        return properties;
    }

    /// <summary>
    /// The builder quotes values, so a password holding ';' stays one value.
    /// </summary>
    public string BuildConnectionString()
    {
        SnowflakeDbConnectionStringBuilder builder = new();
        foreach (var property in GetConnectionStringProperties())
        {
            builder[property.Key] = property.Value;
        }

        return builder.ConnectionString;
    }
}
