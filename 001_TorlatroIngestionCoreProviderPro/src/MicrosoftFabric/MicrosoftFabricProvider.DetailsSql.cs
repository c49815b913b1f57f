/*
 * Fills each JSON entry of a SQL database array or a warehouse array with catalog metadata read
 * over SQL. For each entry it does four things: it takes the server from the entry's
 * connectionString, builds a new encrypted connection string that signs in as a service principal
 * from _connectionConfiguration, picks the database from databaseName or displayName, and runs a
 * fixed series of catalog queries through MicrosoftFabricApiHelper.QueryRowsAsync. Results go back
 * into the same JObject under an "objects" array holding one object, whose keys (schemas, tables,
 * tableColumns, views, viewColumns, procedures, functions, dependencies) each hold one query's
 * rows. Entries without a connection string or database name get an empty "objects" array. The
 * methods differ on failure: a SQL database error is logged and rethrown, ending the loop, while a
 * warehouse error is logged and the loop goes on.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public partial class MicrosoftFabricProvider
{
    /// <summary>
    /// Writes an "objects" array into each database entry in place and returns nothing. Entries are
    /// handled one after another, each awaiting its queries in the fixed order below. Only JObject
    /// elements are visited, so null or scalar elements in the array are skipped silently.
    /// </summary>
    private async Task QueryAllSqlDatabasesAsync(JArray sqlDbsArray)
    {
        foreach (var sqlDb in sqlDbsArray.OfType<JObject>())
        {
            try
            {
                // The as-cast yields null when "properties" is missing or is not an object, and
                // the null-conditional chain then leaves connStr null instead of throwing.
                var properties = sqlDb["properties"] as JObject;
                var connStr = properties?["connectionString"]?.Value<string>();

                // A missing, null, empty or whitespace-only connection string still gets an
                // "objects" key, as an empty array, so that key is present on every entry the loop
                // handles without error.
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    sqlDb["objects"] = new JArray();

                    continue;
                }

                // Only the server is kept from the supplied value. A string containing ';' is
                // parsed as key/value pairs, so "Data Source=host1;Initial Catalog=db1" gives
                // "host1". A string without ';' is taken whole as the server name.
                var dataSource = connStr.Contains(";") ? new SqlConnectionStringBuilder(connStr).DataSource : connStr;

                // Everything but the server is replaced. Encryption is required with certificate
                // validation left on, and sign-in uses Active Directory service principal
                // authentication, where UserID carries the client id and Password the client
                // secret from _connectionConfiguration.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = dataSource,
                    Encrypt = true,
                    TrustServerCertificate = false,
                    Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
                    UserID = _connectionConfiguration.ClientId,
                    Password = _connectionConfiguration.ClientSecret,
                };

                // databaseName wins, and displayName is used only when databaseName is missing or
                // null. An empty databaseName "" does not fall back, so it reaches the blank check
                // below and the entry gets an empty "objects" array even if displayName is set.
                var dbName = properties?["databaseName"]?.Value<string>()
                             ?? sqlDb["displayName"]?.Value<string>();

                if (string.IsNullOrWhiteSpace(dbName))
                {
                    sqlDb["objects"] = new JArray();

                    continue;
                }

                // A second builder is seeded from csb's connection string so the catalog is added
                // without changing csb. Every query below runs against this database-scoped
                // string.
                var dbCsb = new SqlConnectionStringBuilder(csb.ConnectionString)
                {
                    InitialCatalog = dbName,
                };
                var dbConnStr = dbCsb.ConnectionString;

                // Reads the database's numeric id and its server-side name. The later queries each
                // add DB_NAME() per row, so every returned row carries the name of the database it
                // came from.
                var idRows = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, "SELECT DB_ID() [db_id], DB_NAME() [name]");

                var databaseObject = new JObject();

                // The first row is read by position, matching the SELECT order: element 0 is db_id
                // and element 1 the name. If no row comes back, or the row is not an array of at
                // least two values, the entry still gets an object, with a null id and the
                // configured dbName.
                if (idRows.Count > 0 && idRows[0] is JArray idRow && idRow.Count >= 2)
                {
                    // The id keeps its JSON token type, while the name below is converted to a
                    // string.
                    databaseObject["id"] = idRow[0].DeepClone();
                    databaseObject["name"] = idRow[1].Value<string>();
                }
                else
                {
                    databaseObject["id"] = null;
                    databaseObject["name"] = dbName;
                }

                // Excludes built-in schemas and the fixed database role schemas, plus '_rsc' and
                // 'queryinsights'. The same fourteen-name list is repeated in every catalog query
                // of both methods, so a change to it must be made in each one to keep the sections
                // consistent.
                databaseObject["schemas"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
        SELECT
            [schema_id],
            DB_NAME() AS [db_name],
            [name]
        FROM [sys].[schemas]
        WHERE [name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // The join to sys.schemas supplies the schema name and applies the filter. Because
                // it is an INNER JOIN, each table appears at most once.
                databaseObject["tables"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // One row per column of each user table. sys.types is matched on both
                // system_type_id and user_type_id, so an alias type matches only its own type row
                // and not also its base type's. The OUTER APPLY gives 1 when the column is part of
                // the table's primary key index and no row otherwise, so is_primary_key is 1 or
                // NULL, never 0. TOP(1) stops a column from repeating.
                databaseObject["tableColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // The LEFT JOIN to sys.sql_modules keeps a view that has no module row, returning
                // a null definition instead of dropping the view.
                databaseObject["views"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // Same shape as tableColumns, but without is_identity, is_computed or
                // is_primary_key. Columns come from sys.columns joined on the view's object_id.
                databaseObject["viewColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // Procedures come from sys.procedures, with their source text via the same LEFT
                // JOIN, so a missing module row gives a null definition.
                databaseObject["procedures"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
        WHERE [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // Functions come from sys.objects, filtered by type_desc to exactly the three
                // listed T-SQL function kinds; any other object type is left out. type_desc is
                // returned so readers can tell scalar, multi-statement table-valued and inline
                // table-valued functions apart.
                databaseObject["functions"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
          AND [s].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')");

                // The names are built as [db].[schema].[object] with QUOTENAME, so a ']' inside a
                // name is doubled. When a reference does not resolve to a row in sys.objects, its
                // schema name is NULL and the row is kept with a null to_object. An unresolved
                // referencing side fails NOT IN on NULL, so that row is left out. The raw
                // referenced_* name columns are returned alongside the built names.
                databaseObject["dependencies"] = await MicrosoftFabricApiHelper.QueryRowsAsync(dbConnStr, @"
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
          AND ([rs].[name] IS NULL OR [rs].[name] NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys', '_rsc', 'queryinsights', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter'))");

                // "objects" is assigned only after every query has finished. If any query throws,
                // this iteration leaves the entry's "objects" as it was before the loop reached
                // it.
                sqlDb["objects"] = new JArray
                {
                    databaseObject,
                };
            }
            catch (Exception e)
            {
                // The failure is logged with the entry and then rethrown with its original stack.
                // The loop therefore stops at the first failing database, later entries stay
                // unprocessed, and the caller receives the exception.
                await LogSqlMetadataFailure(sqlDb, "SQL database", e);

                throw;
            }
        }
    }

    /// <summary>
    /// Follows the same steps as the SQL database loop, with three differences. There is no DB_ID
    /// lookup, the result object is attached before querying, and failures are logged and
    /// swallowed, so every warehouse entry is attempted.
    /// </summary>
    private async Task QueryAllWarehousesAsync(JArray warehousesArr)
    {
        foreach (var wh in warehousesArr.OfType<JObject>())
        {
            try
            {
                // The as-cast turns a missing or non-object "properties" into a null connStr,
                // which leads to an empty "objects" array below.
                var connStr = (wh["properties"] as JObject)?["connectionString"]?.Value<string>();

                if (string.IsNullOrWhiteSpace(connStr))
                {
                    wh["objects"] = new JArray();

                    continue;
                }

                // Same server extraction as for SQL databases: split on key/value pairs when ';'
                // is present, otherwise take the whole value.
                var sqlStr = connStr.Contains(";") ? new SqlConnectionStringBuilder(connStr).DataSource : connStr;

                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = sqlStr,
                    Encrypt = true,
                    TrustServerCertificate = false,
                    Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
                    UserID = _connectionConfiguration.ClientId,
                    Password = _connectionConfiguration.ClientSecret,
                };

                // The direct cast cannot fail here. If "properties" were present but not an
                // object, connStr above would have been null and the loop would already have
                // continued. As above, an empty databaseName does not fall back to displayName.
                var whName = ((JObject?)wh["properties"])?["databaseName"]?.Value<string>()
                                ?? wh["displayName"]?.Value<string>();

                if (string.IsNullOrWhiteSpace(whName))
                {
                    wh["objects"] = new JArray();

                    continue;
                }

                // InitialCatalog is set on csb itself. A new csb is built for each warehouse, so
                // nothing carries over between entries.
                csb.InitialCatalog = whName;
                var serverConnStr = csb.ConnectionString;

                // The name is the configured whName rather than a DB_NAME() read from the server,
                // and the object never gets an "id" key.
                var warehouseObject = new JObject
                {
                    ["name"] = whName,
                };

                // The object is attached before any query runs. A failure partway leaves the entry
                // holding whatever keys were filled so far; for example, if the tableColumns query
                // throws, only name, schemas and tables are present.
                wh["objects"] = new JArray(warehouseObject);

                // Same schema filter and columns as in the SQL database section, run against the
                // warehouse-scoped connection string.
                warehouseObject["schemas"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
SELECT
    [schema_id],
    DB_NAME() AS [db_name],
    [name]
FROM [sys].[schemas]
WHERE [name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // Each table row is tagged with DB_NAME() and its schema name so rows from
                // different warehouses can be told apart after collection.
                warehouseObject["tables"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // Same query as the SQL database tableColumns, so is_primary_key is again 1 or
                // NULL, never 0, and the two-key sys.types match keeps one type row per column.
                warehouseObject["tableColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // The LEFT JOIN keeps views without a module row, with a null definition.
                warehouseObject["views"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // View columns carry the same type and size fields as table columns, without
                // identity, computed or primary-key flags.
                warehouseObject["viewColumns"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // Procedures with their source text; a missing module row gives a null definition
                // instead of dropping the procedure.
                warehouseObject["procedures"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // Limited to the three T-SQL function kinds named in type_desc; other object types
                // are not returned.
                warehouseObject["functions"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [o].[type_desc] IN (
    'SQL_SCALAR_FUNCTION',
    'SQL_TABLE_VALUED_FUNCTION',
    'SQL_INLINE_TABLE_VALUED_FUNCTION'
)
AND [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)");

                // The referencing name filter drops dependency rows whose referencing object has
                // no sys.objects row, because NOT IN on NULL is not true; rows whose referenced
                // object has none are kept with a null to_object.
                warehouseObject["dependencies"] = await MicrosoftFabricApiHelper.QueryRowsAsync(serverConnStr, @"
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
WHERE [s].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
)
AND ([rs].[name] IS NULL OR [rs].[name] NOT IN (
    'guest',
    'INFORMATION_SCHEMA',
    'sys',
    '_rsc',
    'queryinsights',
    'db_owner',
    'db_accessadmin',
    'db_securityadmin',
    'db_ddladmin',
    'db_backupoperator',
    'db_datareader',
    'db_datawriter',
    'db_denydatareader',
    'db_denydatawriter'
))");
            }
            catch (Exception e)
            {
                // Logged and not rethrown. The loop moves to the next warehouse, the caller does
                // not see the exception, and the failing entry keeps its partly filled object.
                await LogSqlMetadataFailure(wh, "SQL database", e);
            }
        }
    }
}
