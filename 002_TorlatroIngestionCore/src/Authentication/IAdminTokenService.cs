/*
 * Declares creation of named admin tokens, listing them, and revoking one by id.
 */
namespace Torlatro.Ingestion.Core.Authentication;

public interface IAdminTokenService
{
    Task<AdminTokenCreatedVm> Create(string name, int? expiresInDays, string? description);
    Task<IReadOnlyList<AdminTokenVm>> List();
    Task<bool> Revoke(int adminTokenId);
}
