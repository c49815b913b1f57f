using System.Security.Cryptography;
using System.Text.Json;
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Owns the lifecycle of the tenant-JWT ECDSA P-256 keys: reads the single ACTIVE key, lazily
/// creates + persists one on first use, exposes its PKCS#8 private key (decrypted from
/// storage) for signing, publishes every non-retired key as a JWK, and rotates keys.
/// </summary>
public sealed class SigningKeyService : ISigningKeyService
{
    private readonly ISigningKeyRepository _repository;
    private readonly ISigningKeyProtector _protector;
    private readonly ITimeService _time;

    public SigningKeyService(ISigningKeyRepository repository, ISigningKeyProtector protector, ITimeService time)
    {
        _repository = repository;
        _protector = protector;
        _time = time;
    }

    /// <summary>Returns the current ACTIVE key, creating + persisting one if none exists. No-op
    /// when an ACTIVE row already exists. When a concurrent caller wins the insert race, the
    /// save throws DbUpdateException on the loser, who recovers by re-reading the winner's row.</summary>
    public async Task<SigningKey> EnsureActiveKey()
    {
        var active = await _repository.GetActive();
        if (active != null)
            return active;

        try
        {
            return await CreateActiveKey();
        }
        catch (DbUpdateException)
        {
            // Only a DbUpdateException whose winning row is now readable counts as a lost insert
            // race; if no ACTIVE row exists, the original failure is rethrown unchanged.
            var winner = await _repository.GetActive();
            if (winner != null)
                return winner;
            throw;
        }
    }

    /// <summary>The ACTIVE key row together with its ECDsa private key, ready for token signing.
    /// The ECDsa object is created without a using so the caller controls its disposal.</summary>
    public async Task<(SigningKey Key, ECDsa Ecdsa)> GetSigningKey()
    {
        var key = await EnsureActiveKey();
        // The kid is passed as the binding value, so a blob is decrypted only under the kid it was
        // protected with.
        var pkcs8 = Convert.FromBase64String(_protector.Unprotect(key.PrivateKeyEncrypted, key.Kid));

        // No using here: the returned ECDsa must outlive this method, and disposing it is the
        // caller's job.
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);

        return (key, ecdsa);
    }

    /// <summary>The deserialised public JWK of every publishable key (ACTIVE + RETIRING).
    /// RETIRED rows are excluded.</summary>
    public async Task<IReadOnlyList<PublicJwkVm>> GetPublicJwks()
    {
        var keys = await _repository.GetPublishable();
        // Each stored PublicJwk is expected to hold valid JSON written by CreateActiveKey; a row
        // that deserialises to null passes through unchecked by the null-forgiving operator.
        return keys.Select(x => JsonSerializer.Deserialize<PublicJwkVm>(x.PublicJwk)!).ToList();
    }

    /// <summary>Creates and ACTIVATES a fresh tenant-JWT signing key and retires the previous
    /// one so exactly one row is ACTIVE at a time:
    ///  - force = false: mark the ACTIVE row RETIRING with RetireAt = now + RetireOverlap so it
    ///    stays published during the overlap while the new key is already signing.
    ///  - force = true: mark EVERY publishable key (ACTIVE + RETIRING) RETIRED immediately
    ///    with RetiredAt = now so no old key is still published.</summary>
    public async Task<SigningKey> Rotate(bool force)
    {
        var now = _time.GetUtcNow();

        // Forced rotation drops old keys from the publish set at once, so tokens signed with them
        // stop verifying against the published JWKs.
        if (force)
        {
            var publishable = await _repository.GetPublishable();
            foreach (var key in publishable)
            {
                key.Status = "RETIRED";
                key.RetiredAt = now;
            }
        }
        else
        {
            var active = await _repository.GetActive();
            // With no ACTIVE row, nothing is marked RETIRING and only the new key is created.
            if (active != null)
            {
                active.Status = "RETIRING";
                active.RetireAt = now.Add(SigningKeyConstants.RetireOverlap);
            }
        }

        // The status changes above are not saved separately; they are only persisted by the Save
        // inside CreateActiveKey, together with the new row.
        return await CreateActiveKey();
    }

    /// <summary>Promotes any RETIRING key whose RetireAt has passed to RETIRED, taking it out of
    /// the publish set, then saves.</summary>
    public async Task RetireDue()
    {
        var now = _time.GetUtcNow();
        var publishable = await _repository.GetPublishable();

        foreach (var key in publishable
                     .Where(x => x.Status == "RETIRING" && x.RetireAt <= now))
        {
            key.Status = "RETIRED";
            key.RetiredAt = now;
        }

        await _repository.Save();
    }

    /// <summary>Rotates when the ACTIVE key has reached age RotationCadence. Bootstraps the key
    /// if none exists yet.</summary>
    public async Task RotateIfDue()
    {
        var active = await _repository.GetActive();
        if (active is null)
        {
            await EnsureActiveKey();
            return;
        }

        // Example: a key added at day 0 with a 30-day cadence rotates on the first check at or
        // after day 30.
        if (active.Added.Add(SigningKeyConstants.RotationCadence) <= _time.GetUtcNow())
            await Rotate(force: false);
    }

    /// <summary>Mints a fresh P-256 key, serialises the PKCS#8 private blob, encrypts it with
    /// the protector bound to a new random kid, captures the public JWK, and adds +
    /// saves it as ACTIVE.</summary>
    private async Task<SigningKey> CreateActiveKey()
    {
        // The kid is 16 random bytes encoded as base64url, so it is 22 characters with no padding.
        var kid = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(16));

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only X and Y are exported; the JWK must never carry the private scalar.
        var publicParameters = ecdsa.ExportParameters(includePrivateParameters: false);

        var publicJwk = new PublicJwkVm(
            "EC",
            "P-256",
            Base64UrlEncoder.Encode(publicParameters.Q.X!),
            Base64UrlEncoder.Encode(publicParameters.Q.Y!),
            kid,
            "sig",
            "ES256");

        // AAD is bound to the key's own kid (it is generated first) so the encrypted blob
        // cannot be replayed under a different kid.
        var protectedKey = _protector.Protect(Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()), kid);

        var key = new SigningKey
        {
            Kid = kid,
            PrivateKeyEncrypted = protectedKey,
            PublicJwk = JsonSerializer.Serialize(publicJwk),
            Status = "ACTIVE",
            Added = _time.GetUtcNow()
        };

        await _repository.Add(key);
        await _repository.Save();

        return key;
    }
}
