using System.Text.Json.Serialization;
namespace Torlatro.Ingestion.Shared.Common;
/// <summary>
///     Info about the ingestion tenant
/// </summary>
public sealed record TenantInfo()
{
    /// <summary>
    /// If Url is never initialized it stays empty, and Host stays null because the init accessor
    /// never runs.
    /// </summary>
    private readonly string _url = string.Empty;
    public int Id { get; init; }
    public required string Ident { get; init; }
    public Guid Guid { get; init; }
    public ApplicationVersionInfo Version { get; init; }
    /// <summary>
    /// Indicates whether this tenant's connection credentials have already been
    /// encrypted with their per-tenant key.
    /// </summary>
    public bool CredentialKeyMigrated { get; init; }
    /// <summary>
    /// UTC timestamp of when the credential migration completed. Null until the migration runs.
    /// </summary>
    [JsonIgnore]
    public DateTime? MigratedAt { get; init;  }
    /// <summary>
    /// Timestamp of when the platform froze this tenant's configuration secrets.
    /// Null until the freeze runs.
    /// </summary>
    [JsonIgnore]
    public DateTime? ConfigFrozenAt { get; init; }
    [JsonIgnore]
    public string Url
    {
        get
        {
            return _url;
        }
        init
        {
            _url = value;
            // new Uri throws on null, relative or malformed input. Catching it keeps
            // initialization from failing and leaves Host null.
            try
            {
                Host = new Uri(_url).Host;
            }
            catch (Exception)
            {
                Host = null;
            }
        }
    }

    /// <summary>
    /// Host is set only by the Url initializer, so it is null whenever Url is unset or unparsable.
    /// </summary>
    [JsonIgnore]
    public string Host { get; private set; }
    public TenantId ToTenantId()
    {
        return new TenantId(Guid, Ident); 
    }
}
