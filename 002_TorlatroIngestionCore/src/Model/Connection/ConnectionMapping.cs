/*
 * Projects a Connection entity into the flat ConnectionVm, reading the tenant, provider, type and
 * state through navigation properties.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using System;
using System.Linq.Expressions;

namespace Torlatro.Ingestion.Core.Model.Connection;

public static class ConnectionMapping
{
    /// <summary>
    /// Kept as an expression tree so a query provider can translate it into a query; Ident is not
    /// assigned and stays null, and if compiled and run in memory every navigation must be loaded
    /// or the projection throws.
    /// </summary>
    public static readonly Expression<Func<Meta.Connection, ConnectionVm>> AsConnectionVM =
        (dataItem) => new ConnectionVm()
        {
            Uuid                    = dataItem.Uuid                          ,
            Name                    = dataItem.Name                          ,
            TenantId                = dataItem.TenantId                      ,
            TenantUuid              = dataItem.Tenant.Uuid                   , 
            Provider                = dataItem.Provider.EnumKey              , 
            ConnectionType          = dataItem.ConnectionType.EnumKey        ,
            ConnectionState         = dataItem.ConnectionState.EnumKey       ,
            DefinitionJson          = dataItem.DefinitionJson
        };
}
