/*
 * Token issuer and secret, with a default token lifetime of five minutes that stays settable.
 */
namespace Torlatro.Ingestion.Core.Authentication;

public sealed class AuthenticationSettings
{
    private static readonly TimeSpan TokenExpiration = TimeSpan.FromMinutes(5);

    public string Issuer { get; set; }
    public string Secret { get; set; }
    public TimeSpan DefaultTokenExpiration { get; set; } = TokenExpiration;
}
