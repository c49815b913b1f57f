/*
 * Declares tenant lifecycle operations that each return a ResultVm, some with a typed payload.
 * They cover registration, invite creation, self-registration, token rotation, updates, version
 * changes, and the inactive, deactivate and reactivate transitions.
 */
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Registration;

public interface ITenantConfigurationService
{
    Task<ResultVm<string>> Register(TenantIM input);
    Task<ResultVm<InviteResultVm>> CreateInvite(InviteIM input);
    Task<ResultVm<SelfRegisterResultVm>> SelfRegister(SelfRegisterIM input);

    Task<ResultVm<RotateTokenResultVm>> RotateToken();
    /// <summary>
    /// Update is overloaded so the tenant can be addressed either by name or by integer id.
    /// </summary>
    Task<ResultVm> Update(string tenantName, TenantUpdateIM input);
    Task<ResultVm> Update(int tenantId, TenantUpdateIM input);
    /// <summary>
    /// Version is given as a major and minor number pair.
    /// </summary>
    Task<ResultVm> UpdateVersion(TenantInfo tenant, (int Major, int Minor) version);

    Task<ResultVm> SetInactive(string tenantName);
    Task<ResultVm> Deactivate(string tenantName);

    Task<ResultVm> Reactivate(string tenantName);
}
