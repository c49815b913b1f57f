/*
 * Fills each warehouse JSON object with catalog metadata read over a direct SQL connection. For
 * every warehouse it takes a server name from the connectionString or connectionInfo property,
 * signs in as a service principal with the provider's client id and secret, and targets the
 * database named after the warehouse's displayName. It then runs a fixed series of catalog queries
 * through MicrosoftFabricApiHelper.QueryRowsAsync and gathers the results into one database
 * object, stored as the only element of the warehouse's objects array. Warehouses without a
 * connection value or display name get an empty objects array, and a failure is logged and
 * rethrown, ending the loop.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Utils;
using Torlatro.Ingestion.Shared.Extensions;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider : IJsonQueryProvider
{
    /// <summary>
    /// Mutates the JSON objects inside warehousesArr in place and returns nothing. Warehouses are
    /// handled one after another, and each query awaits the previous one, so a warehouse's run time
    /// is the sum of its ten round trips.
    /// </summary>
    private async Task CreateAndExecuteMetadataQueryAsync(JArray warehousesArr)
    {
        // OfType skips array entries that are not JSON objects; those entries are left untouched
        // and get no objects property.
        foreach (var warehouse in warehousesArr.OfType<JObject>())
        {
            try
            {
                // connectionString is tried first; connectionInfo is read only when
                // connectionString is absent or yields null, so a warehouse carrying both uses
                // connectionString.
                var properties = warehouse["properties"] as JObject;
                var connectionInfo = properties?["connectionString"]?.Value<string>()
                    ?? properties?["connectionInfo"]?.Value<string>();
                // A warehouse with no usable connection value still gets an empty objects array,
                // so every processed object ends up with the property even when nothing was
                // queried.
                if (string.IsNullOrWhiteSpace(connectionInfo))
                {
                    warehouse["objects"] = new JArray();
                    continue;
                }

                // Only the server name is kept. A value containing a semicolon is parsed as a full
                // connection string and reduced to its DataSource, so "Data Source=host;Initial
                // Catalog=db" becomes "host"; a value without one is taken as the server name as
                // it stands. Any other keywords in the input are discarded.
                var baseConnectionString = connectionInfo!.Contains(";")
                    ? new SqlConnectionStringBuilder(connectionInfo).DataSource
                    : connectionInfo!;

                // The connection is rebuilt from scratch: encryption is required with the server
                // certificate validated, and authentication uses the service principal from
                // _connectionConfiguration, not any credentials in the warehouse's own connection
                // value.
                var connBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = baseConnectionString,
                    Encrypt = true,
                    TrustServerCertificate = false,
                    Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
                    UserID = _connectionConfiguration.ClientId,
                    Password = _connectionConfiguration.ClientSecret
                };

                // The display name picks the database to open, so a warehouse without one is
                // treated like one without a connection value and gets an empty objects array.
                var displayName = warehouse["displayName"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    warehouse["objects"] = new JArray();
                    continue;
                }
                // The catalog is set on a copy made from the base builder's connection string,
                // leaving connBuilder without an InitialCatalog; every query below runs against
                // the database named after the warehouse.
                var connBuilderDb = new SqlConnectionStringBuilder(connBuilder.ConnectionString);
                connBuilderDb.InitialCatalog = displayName!;
                var connectionString = connBuilderDb.ConnectionString;

                // Reads the id and name of the database the connection actually landed in, so the
                // stored name reflects the server's view and not only the requested display name.
                var dbRows = await MicrosoftFabricApiHelper.QueryRowsAsync(
                    connectionString,
                    "SELECT DB_ID() [db_id], DB_NAME() [name]");

                JObject database;
                // The first row is expected as a JArray of values in SELECT order, so index 0 is
                // db_id and index 1 is name. An empty result or any other shape falls back to a
                // null id and the display name.
                if (dbRows.Count > 0 && dbRows[0] is JArray dbVals && dbVals.Count >= 2)
                {
                    database = new JObject
                    {
                        ["id"] = dbVals[0].DeepClone(),
                        ["name"] = dbVals[1].Value<string>()
                    };
                }
                else
                {
                    database = new JObject { ["id"] = null, ["name"] = displayName };
                }

                // Every query from here on filters on the same schema name list, which removes the
                // built-in schemas and the fixed database role schemas along with '_rsc' and
                // 'queryinsights'; changing what is excluded means editing each copy, and the
                // dependencies query holds it twice.
                database["schemas"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [schema_id],
                        DB_NAME() AS [db_name],
                        [name]
                    FROM [sys].[schemas]
                    WHERE [name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // Each table row carries its schema name from the join on schema_id, so a table
                // can be matched with its schema row by name as well as by id.
                database["tables"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [t].[object_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [t].[name],
                        [t].[create_date],
                        [t].[modify_date]
                    FROM [sys].[tables] [t]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [t].[schema_id]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // Joining sys.types on both system_type_id and user_type_id gives one type row per
                // column, so data_type is the column's declared type name. The OUTER APPLY keeps
                // every column: is_primary_key is 1 when the column belongs to the table's
                // primary-key index and null, not 0, otherwise, and TOP(1) keeps the apply to one
                // row.
                database["tableColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [t].[object_id],
                        [c].[column_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [t].[name] AS [table_name],
                        [c].[name],
                        [tp].[name] AS [data_type],
                        [c].[max_length],
                        [c].[precision],
                        [c].[scale],
                        [c].[collation_name],
                        [c].[is_nullable],
                        [c].[is_identity],
                        [c].[is_computed],
                        [pk].[is_primary_key]
                    FROM [sys].[tables] [t]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [t].[schema_id]
                    INNER JOIN [sys].[columns] [c]
                        ON [c].[object_id] = [t].[object_id]
                    INNER JOIN [sys].[types] [tp]
                        ON [tp].[system_type_id] = [c].[system_type_id]
                        AND [tp].[user_type_id] = [c].[user_type_id]
                    OUTER APPLY (
                        SELECT TOP(1) 1 AS [is_primary_key]
                        FROM [sys].[indexes] [ix]
                        INNER JOIN [sys].[index_columns] [ic]
                            ON [ic].[object_id] = [ix].[object_id]
                            AND [ic].[index_id] = [ix].[index_id]
                        WHERE [t].[object_id] = [ix].[object_id]
                            AND [ix].[is_primary_key] = 1
                            AND [ic].[object_id] = [c].[object_id]
                            AND [ic].[column_id] = [c].[column_id]
                    ) [pk]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // The LEFT JOIN to sys.sql_modules keeps views that have no module row, with a
                // null definition instead of dropping the view.
                database["views"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [t].[object_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [t].[name],
                        [t].[create_date],
                        [t].[modify_date],
                        [m].[definition]
                    FROM [sys].[views] [t]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [t].[schema_id]
                    LEFT JOIN [sys].[sql_modules] [m]
                        ON [m].[object_id] = [t].[object_id]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // View columns get the same type resolution as table columns, but is_primary_key
                // is not selected, so rows stop at is_nullable.
                database["viewColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [t].[object_id],
                        [c].[column_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [t].[name] AS [view_name],
                        [c].[name],
                        [tp].[name] AS [data_type],
                        [c].[max_length],
                        [c].[precision],
                        [c].[scale],
                        [c].[collation_name],
                        [c].[is_nullable]
                    FROM [sys].[views] [t]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [t].[schema_id]
                    INNER JOIN [sys].[columns] [c]
                        ON [c].[object_id] = [t].[object_id]
                    INNER JOIN [sys].[types] [tp]
                        ON [tp].[system_type_id] = [c].[system_type_id]
                        AND [tp].[user_type_id] = [c].[user_type_id]
                    OUTER APPLY (
                        SELECT TOP(1) 1 AS [is_primary_key]
                        FROM [sys].[indexes] [ix]
                        INNER JOIN [sys].[index_columns] [ic]
                            ON [ic].[object_id] = [ix].[object_id]
                            AND [ic].[index_id] = [ix].[index_id]
                        WHERE [t].[object_id] = [ix].[object_id]
                            AND [ix].[is_primary_key] = 1
                            AND [ic].[object_id] = [c].[object_id]
                            AND [ic].[column_id] = [c].[column_id]
                    ) [pk]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // Procedures get the same shape as views, with the definition taken from
                // sys.sql_modules through a LEFT JOIN.
                database["procedures"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [o].[object_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [o].[name],
                        [o].[create_date],
                        [o].[modify_date],
                        [m].[definition]
                    FROM [sys].[procedures] [o]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [o].[schema_id]
                    LEFT JOIN [sys].[sql_modules] [m]
                        ON [m].[object_id] = [o].[object_id]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // Only the three SQL function kinds listed in the type_desc filter are returned;
                // type_desc is kept in each row so scalar, table-valued and inline table-valued
                // functions can be told apart.
                database["functions"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        [o].[object_id],
                        DB_NAME() AS [db_name],
                        [s].[name] AS [schema_name],
                        [o].[name],
                        [o].[create_date],
                        [o].[modify_date],
                        [o].[type_desc],
                        [m].[definition]
                    FROM [sys].[objects] [o]
                    INNER JOIN [sys].[schemas] [s]
                        ON [s].[schema_id] = [o].[schema_id]
                    LEFT JOIN [sys].[sql_modules] [m]
                        ON [m].[object_id] = [o].[object_id]
                    WHERE [o].[type_desc] IN ('SQL_SCALAR_FUNCTION', 'SQL_TABLE_VALUED_FUNCTION', 'SQL_INLINE_TABLE_VALUED_FUNCTION')
                      AND [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                    """);

                // from_object and to_object are three-part quoted names built from the current
                // database. A reference whose target does not resolve to a local object has a null
                // schema name and is kept with a null to_object.
                database["dependencies"] = await MicrosoftFabricApiHelper.QueryRowsAsync(connectionString, """

                    SELECT
                        QUOTENAME(DB_NAME()) + '.' + QUOTENAME([s].[name]) + '.' + QUOTENAME([o].[name]) AS [from_object],
                        QUOTENAME(DB_NAME()) + '.' + QUOTENAME([rs].[name]) + '.' + QUOTENAME([ro].[name]) AS [to_object],
                        [d].[referencing_id],
                        [d].[referencing_minor_id],
                        [d].[referencing_class],
                        [d].[referencing_class_desc],
                        [d].[is_schema_bound_reference],
                        [d].[referenced_class],
                        [d].[referenced_class_desc],
                        [d].[referenced_server_name],
                        [d].[referenced_database_name],
                        [d].[referenced_schema_name],
                        [d].[referenced_entity_name],
                        [d].[referenced_id],
                        [d].[referenced_minor_id],
                        [d].[is_caller_dependent],
                        [d].[is_ambiguous]
                    FROM sys.[sql_expression_dependencies] [d]
                    LEFT JOIN sys.objects [o]
                        ON [o].[object_id] = [d].[referencing_id]
                    LEFT JOIN sys.schemas [s]
                        ON [s].[schema_id] = [o].[schema_id]
                    LEFT JOIN sys.objects [ro]
                        ON [ro].[object_id] = [d].[referenced_id]
                    LEFT JOIN sys.schemas [rs]
                        ON [rs].[schema_id] = [ro].[schema_id]
                    WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                      AND ([rs].[name] IS NULL OR [rs].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter'))
                    """);

                // Assigned only after every query above has succeeded, so a warehouse whose
                // queries fail is left without a new objects value.
                warehouse["objects"] = new JArray { database };
            }
            catch (Exception ex)
            {
                // The failure is logged with the warehouse for context, then rethrown, so the
                // remaining warehouses in the array are not processed, while those already done
                // keep their objects.
                await LogSqlMetadataFailure(warehouse, "warehouse", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Constant result names, nested and private so only members of MicrosoftFabricProvider can
    /// refer to them.
    /// </summary>
    private static class MicrosoftFabricResult
    {
        public const string PowerBi = "core_microsoft_fabric_scan_result";
        public const string Items = "core_microsoft_fabric_api_items";
        public const string Workspaces = "core_microsoft_fabric_api_workspaces";
        public const string WorkspaceContent = "core_microsoft_fabric_api_workspace_content";
    }
}
