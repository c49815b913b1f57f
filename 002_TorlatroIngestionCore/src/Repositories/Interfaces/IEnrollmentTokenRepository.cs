/*
 * Declares enrollment token storage keyed by token hash: adding with an expiry and an optional
 * expected name, lookup, consuming at a UTC time with an int result, and writing back the created
 * tenant and a nonce hash.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IEnrollmentTokenRepository
{
    Task<EnrollmentToken> Add(string tokenHash, DateTime created, DateTime expires,
        string? expectedName, string? description);

    Task<EnrollmentToken?> GetByHash(string tokenHash);

    Task<int> TryConsume(string tokenHash, DateTime nowUtc);

    Task WriteConsumeResult(int enrollmentTokenId, Guid createdTenantUuid, string nonceHash);
}
