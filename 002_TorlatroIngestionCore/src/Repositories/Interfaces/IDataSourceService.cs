/*
 * Declares tenant-scoped data source actions, each taking the data source Guid and a TenantInfo.
 * They cover create-or-update from input, run, restart returning a DataSourceRestartVm, delete,
 * inactivate, activate, and listing the data source's queries.
 */
using Torlatro.Ingestion.Core.Model.DataSource;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IDataSourceService
{
    Task CreateOrUpdate(TenantInfo tenant, Guid dataSourceGuid, DataSourceInputVm dataSourceInputVm);

    Task Run(Guid dataSourceGuid, TenantInfo tenant);

    Task<DataSourceRestartVm> Restart(Guid dataSourceGuid, TenantInfo tenant);
    Task Delete(Guid dataSourceGuid, TenantInfo tenant);
    Task Inactivate(Guid dataSourceGuid, TenantInfo tenant);
    Task Activate(Guid dataSourceGuid, TenantInfo tenant);

    Task<IReadOnlyCollection<IngestionQueryVm>> GetDataSourceQueries(Guid dataSourceGuid, TenantInfo tenant);
}
