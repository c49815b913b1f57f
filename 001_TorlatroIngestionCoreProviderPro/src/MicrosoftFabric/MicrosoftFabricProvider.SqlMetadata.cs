/*
 * Walks arrays of lakehouse and SQL database JSON items, connects to each item's SQL endpoint with
 * service-principal credentials, and attaches the catalog metadata it reads as an "objects" array
 * on that item. Both methods take the same path: read a connection string from "properties",
 * reduce it to its data source, build a new encrypted connection with the configured client id and
 * secret, use the item's display name as the database, then run one identity query and eight
 * catalog queries through MicrosoftFabricApiHelper.QueryRowsAsync. Items with no connection string
 * or no display name get an empty "objects" array instead. A failure on any item is logged and
 * rethrown, so items after it in the array are never reached. The JSON objects are changed in
 * place and nothing is returned.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider : IJsonQueryProvider, IProvider, IProvideOptions
{
	/// <summary>
	/// Fills "objects" on each lakehouse with one JObject holding the database id and name plus the
	/// rows of eight catalog queries, whose SQL text is written inline here.
	/// </summary>
	private async Task GetSqlMetadataAsync(JArray sqlLakehousesArray)
	{
		// OfType skips array entries that are not JSON objects, so such entries never get an
		// "objects" key.
		foreach (var lakehouse in sqlLakehousesArray.OfType<JObject>())
		{
			try
			{
				// Despite its name, this variable holds the properties.sqlEndpointProperties
				// object. The "as JObject" casts turn a missing or non-object level into null
				// instead of throwing.
				var connectionString = (lakehouse["properties"] as JObject)?["sqlEndpointProperties"] as JObject;
				var sqlConnectionString = connectionString?["connectionString"]?.Value<string>();

				// With no connection string, no connection is attempted; the empty array marks the
				// item as having no readable objects.
				if (string.IsNullOrWhiteSpace(sqlConnectionString))
				{
					lakehouse["objects"] = new JArray();
					continue;
				}

				// Only the server part is kept. A full string such as "Data
				// Source=host1;Encrypt=True" yields "host1", while a bare "host1" with no
				// semicolon is used as it stands.
				var dataSource = sqlConnectionString.Contains(';')
					? new SqlConnectionStringBuilder(sqlConnectionString).DataSource
					: sqlConnectionString;

				// Everything else in the source string, such as a user, password, catalog or
				// authentication mode, is dropped. The connection always uses mandatory encryption
				// with certificate validation and service-principal sign-in from
				// _connectionConfiguration.
				var connectionStringBuilder = new SqlConnectionStringBuilder
				{
					DataSource = dataSource,
					Encrypt = SqlConnectionEncryptOption.Mandatory,
					TrustServerCertificate = false,
					Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
					UserID = _connectionConfiguration.ClientId,
					Password = _connectionConfiguration.ClientSecret,
				};

				// The display name is used as the database name, so a wrong or renamed display
				// name makes the connection target a different catalog or fail.
				var database = lakehouse["displayName"]?.Value<string>();

				if (string.IsNullOrWhiteSpace(database))
				{
					lakehouse["objects"] = new JArray();
					continue;
				}

				// Copies the settings through the ConnectionString text and then adds only the
				// catalog, leaving the base builder as it was.
				var databaseConnectionStringBuilder = new SqlConnectionStringBuilder(connectionStringBuilder.ConnectionString)
				{
					InitialCatalog = database
				};

				// This one string is passed to every query below, so all nine queries run against
				// the same database.
				var connectionStringDatabase = databaseConnectionStringBuilder.ConnectionString;

				// The result is read as a list of rows, each row being a JArray of column values
				// in SELECT order.
				var databaseRowsMetadata = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"SELECT DB_ID() [db_id], DB_NAME() [name]");

				var databaseMetadata = new JObject();

				// The id and name are taken from the server only when the first row is an array
				// with at least two values; for example, a row [5, "Sales"] gives id 5 and name
				// "Sales".
				if (databaseRowsMetadata.Count > 0
					&& databaseRowsMetadata[0] is JArray databaseRow
					&& databaseRow.Count >= 2)
				{
					// DeepClone stores a copy, detached from the result row, rather than the token
					// that belongs to it.
					databaseMetadata["id"] = databaseRow[0].DeepClone();
					databaseMetadata["name"] = databaseRow[1].Value<string>();
				}
				else
				{
					// If nothing usable comes back, the id stays null and the name falls back to
					// the display name used to connect.
					databaseMetadata["id"] = null;
					databaseMetadata["name"] = database;
				}

				// One row per schema that is not in the NOT IN list. That list of built-in and
				// role schema names is repeated word for word in every query below, so all copies
				// must be kept in step.
				databaseMetadata["schemas"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [schema_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [name]\n" +
					"        FROM [sys].[schemas]\n" +
					"        WHERE [name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// One row per user table, with its schema name resolved through the join and its
				// create and modify dates.
				databaseMetadata["tables"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [t].[object_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [t].[name],\n" +
					"            [t].[create_date],\n" +
					"            [t].[modify_date]\n" +
					"        FROM [sys].[tables] [t]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [t].[schema_id]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// One row per table column. Types are matched on both system_type_id and
				// user_type_id, so each column joins to exactly one type row. Because OUTER APPLY
				// keeps columns with no match, is_primary_key is 1 for primary key columns and
				// NULL otherwise, never 0.
				databaseMetadata["tableColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [t].[object_id],\n" +
					"            [c].[column_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [t].[name] AS [table_name],\n" +
					"            [c].[name],\n" +
					"            [tp].[name] AS [data_type],\n" +
					"            [c].[max_length],\n" +
					"            [c].[precision],\n" +
					"            [c].[scale],\n" +
					"            [c].[collation_name],\n" +
					"            [c].[is_nullable],\n" +
					"            [c].[is_identity],\n" +
					"            [c].[is_computed],\n" +
					"            [pk].[is_primary_key]\n" +
					"        FROM [sys].[tables] [t]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [t].[schema_id]\n" +
					"        INNER JOIN [sys].[columns] [c]\n" +
					"            ON [c].[object_id] = [t].[object_id]\n" +
					"        INNER JOIN [sys].[types] [tp]\n" +
					"            ON [tp].[system_type_id] = [c].[system_type_id]\n" +
					"            AND [tp].[user_type_id] = [c].[user_type_id]\n" +
					"        OUTER APPLY (\n" +
					"            SELECT TOP(1) 1 AS [is_primary_key]\n" +
					"            FROM [sys].[indexes] [ix]\n" +
					"            INNER JOIN [sys].[index_columns] [ic]\n" +
					"                ON [ic].[object_id] = [ix].[object_id]\n" +
					"                AND [ic].[index_id] = [ix].[index_id]\n" +
					"            WHERE [t].[object_id] = [ix].[object_id]\n" +
					"                AND [ix].[is_primary_key] = 1\n" +
					"                AND [ic].[object_id] = [c].[object_id]\n" +
					"                AND [ic].[column_id] = [c].[column_id]\n" +
					"        ) [pk]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// The LEFT JOIN keeps views that have no sql_modules row; for those, definition
				// comes back as NULL.
				databaseMetadata["views"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [t].[object_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [t].[name],\n" +
					"            [t].[create_date],\n" +
					"            [t].[modify_date],\n" +
					"            [m].[definition]\n" +
					"        FROM [sys].[views] [t]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [t].[schema_id]\n" +
					"        LEFT JOIN [sys].[sql_modules] [m]\n" +
					"            ON [m].[object_id] = [t].[object_id]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// One row per view column, with the same type join as for tables but without the
				// identity and computed flags.
				databaseMetadata["viewColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [t].[object_id],\n" +
					"            [c].[column_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [t].[name] AS [view_name],\n" +
					"            [c].[name],\n" +
					"            [tp].[name] AS [data_type],\n" +
					"            [c].[max_length],\n" +
					"            [c].[precision],\n" +
					"            [c].[scale],\n" +
					"            [c].[collation_name],\n" +
					"            [c].[is_nullable]\n" +
					"        FROM [sys].[views] [t]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [t].[schema_id]\n" +
					"        INNER JOIN [sys].[columns] [c]\n" +
					"            ON [c].[object_id] = [t].[object_id]\n" +
					"        INNER JOIN [sys].[types] [tp]\n" +
					"            ON [tp].[system_type_id] = [c].[system_type_id]\n" +
					"            AND [tp].[user_type_id] = [c].[user_type_id]\n" +
					"        OUTER APPLY (\n" +
					"            SELECT TOP(1) 1 AS [is_primary_key]\n" +
					"            FROM [sys].[indexes] [ix]\n" +
					"            INNER JOIN [sys].[index_columns] [ic]\n" +
					"                ON [ic].[object_id] = [ix].[object_id]\n" +
					"                AND [ic].[index_id] = [ix].[index_id]\n" +
					"            WHERE [t].[object_id] = [ix].[object_id]\n" +
					"                AND [ix].[is_primary_key] = 1\n" +
					"                AND [ic].[object_id] = [c].[object_id]\n" +
					"                AND [ic].[column_id] = [c].[column_id]\n" +
					"        ) [pk]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// Stored procedures with their source text; the LEFT JOIN keeps procedures whose
				// definition is not available.
				databaseMetadata["procedures"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [o].[object_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [o].[name],\n" +
					"            [o].[create_date],\n" +
					"            [o].[modify_date],\n" +
					"            [m].[definition]\n" +
					"        FROM [sys].[procedures] [o]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [o].[schema_id]\n" +
					"        LEFT JOIN [sys].[sql_modules] [m]\n" +
					"            ON [m].[object_id] = [o].[object_id]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// Only the three SQL function kinds listed are returned, and type_desc is included
				// so callers can tell scalar, table-valued and inline functions apart.
				databaseMetadata["functions"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            [o].[object_id],\n" +
					"            DB_NAME() AS [db_name],\n" +
					"            [s].[name] AS [schema_name],\n" +
					"            [o].[name],\n" +
					"            [o].[create_date],\n" +
					"            [o].[modify_date],\n" +
					"            [o].[type_desc],\n" +
					"            [m].[definition]\n" +
					"        FROM [sys].[objects] [o]\n" +
					"        INNER JOIN [sys].[schemas] [s]\n" +
					"            ON [s].[schema_id] = [o].[schema_id]\n" +
					"        LEFT JOIN [sys].[sql_modules] [m]\n" +
					"            ON [m].[object_id] = [o].[object_id]\n" +
					"        WHERE [o].[type_desc] IN ('SQL_SCALAR_FUNCTION', 'SQL_TABLE_VALUED_FUNCTION', 'SQL_INLINE_TABLE_VALUED_FUNCTION')\n" +
					"          AND [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

				// Builds bracketed three-part names with QUOTENAME. When the referenced object is
				// not in sys.objects, ro and rs are NULL, so to_object is NULL, but the
				// referenced_* name columns still carry the text. The first NOT IN drops rows
				// whose referencing schema is NULL, because NULL NOT IN yields unknown. The "rs IS
				// NULL" test keeps unresolved targets that would otherwise be dropped the same
				// way.
				databaseMetadata["dependencies"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"\n" +
					"        SELECT\n" +
					"            QUOTENAME(DB_NAME()) + '.' + QUOTENAME([s].[name]) + '.' + QUOTENAME([o].[name]) AS [from_object],\n" +
					"            QUOTENAME(DB_NAME()) + '.' + QUOTENAME([rs].[name]) + '.' + QUOTENAME([ro].[name]) AS [to_object],\n" +
					"            [d].[referencing_id],\n" +
					"            [d].[referencing_minor_id],\n" +
					"            [d].[referencing_class],\n" +
					"            [d].[referencing_class_desc],\n" +
					"            [d].[is_schema_bound_reference],\n" +
					"            [d].[referenced_class],\n" +
					"            [d].[referenced_class_desc],\n" +
					"            [d].[referenced_server_name],\n" +
					"            [d].[referenced_database_name],\n" +
					"            [d].[referenced_schema_name],\n" +
					"            [d].[referenced_entity_name],\n" +
					"            [d].[referenced_id],\n" +
					"            [d].[referenced_minor_id],\n" +
					"            [d].[is_caller_dependent],\n" +
					"            [d].[is_ambiguous]\n" +
					"        FROM sys.[sql_expression_dependencies] [d]\n" +
					"        LEFT JOIN sys.objects [o]\n" +
					"            ON [o].[object_id] = [d].[referencing_id]\n" +
					"        LEFT JOIN sys.schemas [s]\n" +
					"            ON [s].[schema_id] = [o].[schema_id]\n" +
					"        LEFT JOIN sys.objects [ro]\n" +
					"            ON [ro].[object_id] = [d].[referenced_id]\n" +
					"        LEFT JOIN sys.schemas [rs]\n" +
					"            ON [rs].[schema_id] = [ro].[schema_id]\n" +
					"        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')\n" +
					"          AND ([rs].[name] IS NULL OR [rs].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter'))");

				// Stored as a one-element array, so a processed item always holds either zero or
				// one database object.
				lakehouse["objects"] = new JArray { databaseMetadata };
			}
			catch (Exception sqlException)
			{
				// The label tells the log which kind of item failed. The bare throw keeps the
				// original stack and stops the loop, so no later items are processed.
				await LogSqlMetadataFailure(lakehouse, "lakehouse", sqlException);
				throw;
			}
		}
	}

	/// <summary>
	/// This does the same work as GetSqlMetadataAsync, but takes the connection string directly
	/// from properties and uses the shared queries in MicrosoftFabricApiHelper, so any change to the inline
	/// lakehouse SQL has to be matched there.
	/// </summary>
	private async Task GetSqlDatabaseMetadataAsync(JArray sqlDbsArray)
	{
		// As above, entries that are not JSON objects are skipped.
		foreach (var sqlDatabase in sqlDbsArray.OfType<JObject>())
		{
			try
			{
				// Unlike lakehouses, the connection string sits directly under "properties".
				var sqlConnectionString = (sqlDatabase["properties"] as JObject)?["connectionString"]?.Value<string>();

				// A missing or blank string leaves the database with an empty "objects" array and
				// no connection attempt.
				if (string.IsNullOrWhiteSpace(sqlConnectionString))
				{
					sqlDatabase["objects"] = new JArray();
					continue;
				}

				// Same reduction as for lakehouses: a full string gives its DataSource, a bare
				// value is used as it stands.
				var dataSource = sqlConnectionString.Contains(';')
					? new SqlConnectionStringBuilder(sqlConnectionString).DataSource
					: sqlConnectionString;

				// Settings from the source string other than the server are ignored; credentials
				// and encryption always come from here.
				var connectionStringBuilder = new SqlConnectionStringBuilder
				{
					DataSource = dataSource,
					Encrypt = SqlConnectionEncryptOption.Mandatory,
					TrustServerCertificate = false,
					Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
					UserID = _connectionConfiguration.ClientId,
					Password = _connectionConfiguration.ClientSecret,
				};

				// The display name becomes the catalog; a blank one skips the item with an empty
				// array.
				var database = sqlDatabase["displayName"]?.Value<string>();

				if (string.IsNullOrWhiteSpace(database))
				{
					sqlDatabase["objects"] = new JArray();
					continue;
				}

				// Adds the catalog to a copy, leaving the base builder unchanged.
				var databaseConnectionStringBuilder = new SqlConnectionStringBuilder(connectionStringBuilder.ConnectionString)
				{
					InitialCatalog = database
				};

				var connectionStringDatabase = databaseConnectionStringBuilder.ConnectionString;

				// Same identity query and row shape as the lakehouse path: a list of JArray rows.
				var databaseRowsMetadata = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					"SELECT DB_ID() [db_id], DB_NAME() [name]");

				var databaseMetadata = new JObject();

				// Takes the server's id and name only if a row with two values came back;
				// otherwise id is null and the name is the display name.
				if (databaseRowsMetadata.Count > 0
					&& databaseRowsMetadata[0] is JArray databaseRow
					&& databaseRow.Count >= 2)
				{
					databaseMetadata["id"] = databaseRow[0].DeepClone();
					databaseMetadata["name"] = databaseRow[1].Value<string>();
				}
				else
				{
					databaseMetadata["id"] = null;
					databaseMetadata["name"] = database;
				}

				// The eight queries run in the same order and are stored under the same keys as in
				// the lakehouse path, so both kinds of item produce the same JSON shape.
				databaseMetadata["schemas"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlSchemasQuery);

				databaseMetadata["tables"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlTablesQuery);

				databaseMetadata["tableColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlTableColumnsQuery);

				databaseMetadata["views"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlViewsQuery);

				databaseMetadata["viewColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlViewColumnsQuery);

				databaseMetadata["procedures"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlProceduresQuery);

				databaseMetadata["functions"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlFunctionsQuery);

				databaseMetadata["dependencies"] = await MicrosoftFabricApiHelper.QueryRowsAsync(
					connectionStringDatabase,
					MicrosoftFabricApiHelper.SqlDependenciesQuery);

				// Replaces any existing "objects" value with a one-element array.
				sqlDatabase["objects"] = new JArray { databaseMetadata };
			}
			catch (Exception sqlException)
			{
				// Logged as "sql database" and rethrown unchanged, which ends processing of the
				// remaining databases.
				await LogSqlMetadataFailure(sqlDatabase, "sql database", sqlException);
				throw;
			}
		}
	}
}
