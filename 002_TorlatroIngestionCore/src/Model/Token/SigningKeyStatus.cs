/*
 * Holds the three signing key status strings: ACTIVE, RETIRING and RETIRED.
 */
namespace Torlatro.Ingestion.Core.Model.Token;

public static class SigningKeyStatus
{
    public const string Active = "ACTIVE";
    public const string Retiring = "RETIRING";
    public const string Retired = "RETIRED";
}
