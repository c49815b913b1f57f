using System.Security.Cryptography;
using Torlatro.Ingestion.Core.Model.Token;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Manages the tenant-JWT ECDSA P-256 signing-key lifecycle: generating keys, decrypting the
/// PKCS#8 private key for token signing, publishing the non-retired keys as JWKs, and rotating.
/// </summary>
public interface ISigningKeyService
{
    /// <summary>Returns the current ACTIVE key, creating + persisting one if none exists.</summary>
    Task<SigningKey> EnsureActiveKey();

    /// <summary>The ACTIVE key plus its decrypted ECDsa private key, ready for token signing.</summary>
    Task<(SigningKey Key, ECDsa Ecdsa)> GetSigningKey();

    /// <summary>The deserialised public JWK of every publishable key (ACTIVE + RETIRING).
    /// RETIRED rows are excluded.</summary>
    Task<IReadOnlyList<PublicJwkVm>> GetPublicJwks();

    /// <summary>Creates, activates and returns a new ECDSA key, retiring the previous one.
    /// <paramref name="force"/> = true immediately retires EVERY publishable key
    /// (ACTIVE + RETIRING); force = false keeps the previous key RETIRING for an overlap.</summary>
    Task<SigningKey> Rotate(bool force);

    /// <summary>Promotes any RETIRING key whose overlap has elapsed to RETIRED.</summary>
    Task RetireDue();

    /// <summary>Rotates only when the ACTIVE key has reached its rotation cadence; bootstraps the
    /// key if none exists.</summary>
    Task RotateIfDue();
}
