/*
 * Declares signing key storage: the active key, the publishable keys, adding a key, and a separate
 * Save call.
 */
using Torlatro.Ingestion.Core.Model.Token;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface ISigningKeyRepository
{
    Task<SigningKey?> GetActive();
    Task<List<SigningKey>> GetPublishable();
    Task Add(SigningKey key);
    Task Save();
}
