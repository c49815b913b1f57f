/*
 * Turns stored connection data and data source input into the ConnectionUpdated and
 * DataSourceUpdated events sent to workers, copying fields one to one without lookups or checks.
 * Both methods wrap the tenant GUID and ident in a TenantId, and each entity's GUID and ident in
 * an Identifier.
 */
using Torlatro.Ingestion.Communication.Events;
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Model.DataSource;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Services;

/// <summary>
/// Builds the worker-bound events from the stored connection and the data source input.
/// </summary>
public static class EventFactory
{
    public static ConnectionUpdated CreateConnectionUpdated(Guid tenantGuid, string tenantIdent, ConnectionVm connection)
    {
        return new ConnectionUpdated(
            new TenantId(tenantGuid, tenantIdent),
            new Identifier(connection.Uuid, connection.Ident),
            connection.Name,
            connection.DefinitionJson,
            connection.Provider,
            connection.ConnectionType);
    }

    /// <summary>
    /// The connection's name, definition JSON, provider and type come from the stored connection,
    /// while everything describing the data source comes from the input. The data source ident may
    /// be null.
    /// </summary>
    public static DataSourceUpdated CreateDateSourceWorkerUpdated(
        Guid tenantGuid,
        string tenantIdent,
        Guid dataSourceGuid,
        string? dataSourceIdent,
        ConnectionVm connection,
        DataSourceInputVm dataSource)
    {
        return new DataSourceUpdated(
            new TenantId(tenantGuid, tenantIdent),
            new Identifier(dataSourceGuid, dataSourceIdent),
            new Identifier(connection.Uuid, connection.Ident),
            connection.Name,
            connection.DefinitionJson,
            dataSource.Name,
            dataSource.DataSourceType,
            dataSource.DataSourceVersion,
            connection.Provider,
            connection.ConnectionType,
            dataSource.RuntimeType,
            dataSource.Schedule,
            dataSource.Format,
            dataSource.Settings,
            dataSource.Description);
    }
}
