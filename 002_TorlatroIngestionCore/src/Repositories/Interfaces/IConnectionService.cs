/*
 * Declares creating or updating a connection by Guid for a given tenant from input.
 */
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IConnectionService
{
    Task CreateOrUpdate(TenantInfo tenant, Guid connectionGuid, ConnectionInputVm input);
}
