/*
 * Declares admin token storage keyed by token hash, with listing, revocation at a given time that
 * returns a bool, and a last-used stamp that takes the current time from the caller.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IAdminTokenRepository
{
    Task<AdminToken> Add(string tokenHash, string name,
        DateTime created, DateTime expires, string description);

    Task<AdminToken> GetByHash(string tokenHash);

    Task<IReadOnlyList<AdminToken>> GetAll();

    Task<bool> Revoke(int adminTokenId, DateTime revokedAt);

    Task StampLastUsed(int adminTokenId, DateTime now);
}
