namespace Torlatro.Ingestion.Shared;
/// <summary>
/// Section paths used to resolve application configuration values.
/// </summary>
public static class ConfigurationConstants
{
    /// <summary>
    /// Section paths use ':' as the hierarchy separator, so this reads key Secret under section
    /// Authentication. These are const, so their values are copied into referencing assemblies at
    /// compile time, and changing one needs those assemblies rebuilt.
    /// </summary>
    public const string AuthenticationSecretSection = "Authentication:Secret";
    /// <summary>
    /// This issuer belongs to the Authentication section. File Service tokens use the separate
    /// FileServiceIssuer path.
    /// </summary>
    public const string AuthenticationIssuerSection = "Authentication:Issuer";
    /// <summary>
    /// Config section path: Authentication:AllowLegacyAdminJwt.
    /// Controls whether legacy platform-signed admin JWTs are still accepted.
    /// </summary>
    public const string AuthenticationAllowLegacyAdminJwtSection = "Authentication:AllowLegacyAdminJwt";
    /// <summary>
    /// Config section path: Authentication:FileServiceSecret.
    /// Signing key for service JWTs issued to / verified from the File Service.
    /// </summary>
    public const string FileServiceAuthSecretSection = "Authentication:FileServiceSecret";
    /// <summary>
    /// Config section path: Authentication:FileServiceIssuer.
    /// Issuer claim used when signing File Service JWTs.
    /// </summary>
    public const string FileServiceAuthIssuerSection = "Authentication:FileServiceIssuer";
    /// <summary>
    /// Config section path: Authentication:FileServiceAudience.
    /// Audience claim used when signing File Service JWTs.
    /// </summary>
    public const string FileServiceAuthAudienceSection = "Authentication:FileServiceAudience";
    /// <summary>
    /// Config section path: CredentialEncryption:MasterKey.
    /// Master key used to wrap per-tenant encryption keys.
    /// </summary>
    public const string CredentialMasterKeySection = "CredentialEncryption:MasterKey";
    /// <summary>
    /// Config section path: Webhook:SsrfAllowedHosts.
    /// Comma-separated glob patterns (e.g. <c>*.partner.example</c>)
    /// matched case-insensitively against webhook URLs.
    /// </summary>
    public const string WebhookSsrfAllowedHostsSection = "Webhook:SsrfAllowedHosts";
    /// <summary>
    /// Config section path: Webhook:AllowInsecureHttp.
    /// When true, SSRF mode=STRICT still permits http:// webhook subscriptions.
    /// </summary>
    public const string WebhookAllowInsecureHttpSection = "Webhook:AllowInsecureHttp";
    /// <summary>
    /// Config section path: Proxy:UseDefaultCredentials.
    /// </summary>
    public const string ProxyUseDefaultCredentialsSection = "Proxy:UseDefaultCredentials";
}
