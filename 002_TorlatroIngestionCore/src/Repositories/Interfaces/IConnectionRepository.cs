/*
 * Declares connection storage: listing, create-or-update, a state change that returns a bool, a
 * single lookup by tenant, and the identifiers of the workers connected to a connection.
 */
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IConnectionRepository
{
    Task<IReadOnlyCollection<ConnectionVm>> GetAll(int tenantGuid);
    Task CreateOrUpdate(Guid tenantGuid, Guid connectionGuid, ConnectionInputVm input);
    Task<bool> ChangeState(Guid connectionGuid, ConnectionStateEnum state, int tenantId);
    Task<ConnectionVm> Get(int tenantId, Guid connectionGuid);
    Task<IReadOnlyCollection<string>> GetConnectedDataSourceWorkers(int tenantId, Guid connectionGuid);
}
