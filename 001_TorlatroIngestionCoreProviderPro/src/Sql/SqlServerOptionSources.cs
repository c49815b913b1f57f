/*
 * Turns SQL Server catalogue rows into provider options for two option sources, one listing user
 * databases and one listing schemas. The SQL constants select the rows and name the columns a
 * caller reads. ToOptions sorts database rows by name, ignoring case, and maps each through
 * ToOption, which uses the state and access columns to decide whether a database can be expanded
 * or is browse-only with a reason. Schema rows go through ToSchemaOption, which reduces the access
 * flag to a boolean.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

internal static class SqlServerOptionSources
{
    public const string Databases = "sqlserver.databases";

    /// <summary>
    /// database_id &gt; 4 leaves out the system databases, and HAS_DBACCESS yields the has_access
    /// value that ToOption reads.
    /// </summary>
    public const string ListDatabasesSql = "SELECT name, state_desc, HAS_DBACCESS(name) AS has_access FROM sys.databases WHERE database_id > 4 ORDER BY name";
    public const string NameColumn = "name";
    public const string StateColumn = "state_desc";
    public const string HasAccessColumn = "has_access";
    public const string BrowseOnlyAttribute = "browseOnly";
    public const string BrowseReasonAttribute = "browseReason";
    public const string StateAttribute = "state";
    public const string NoAccessReason = "noAccess";
    public const string NotOnlineReason = "notOnline";
    private const string OnlineState = "ONLINE";

    public static ProviderOption ToOption(string name, string stateDesc, int? hasAccess)
    {
        // The state check comes before the access check. For example, a database in state OFFLINE
        // with has_access 1 is still reported as notOnline, carries its state text and has no
        // children.
        if (!string.Equals(stateDesc, OnlineState, StringComparison.OrdinalIgnoreCase))
        {
            return SqlOptionSources.ToOption(name, NotOnlineReason, stateDesc, hasChildren: false);
        }

        // Only an exact 0 means no access. A null hasAccess is treated like 1, so the database is
        // offered with children.
        return hasAccess == 0 ? SqlOptionSources.ToOption(name, NoAccessReason, null, hasChildren: false) : SqlOptionSources.ToOption(name, null, null, hasChildren: true);
    }

    public const string Schemas = "sqlserver.schemas";
    public const string ListSchemasSql = """
        SELECT s.name AS name, CASE WHEN HAS_PERMS_BY_NAME(QUOTENAME(s.name), 'SCHEMA', 'SELECT') = 1 OR EXISTS (SELECT 1 FROM sys.objects o WHERE o.schema_id = s.schema_id AND o.is_ms_shipped = 0) THEN 1 ELSE 0 END AS has_access FROM sys.schemas s WHERE s.name NOT IN ('db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter', 'guest', 'INFORMATION_SCHEMA', 'sys') ORDER BY s.name
        """;

    public static ProviderOption ToSchemaOption(string database, string name, int? hasAccess)
    {
        // hasAccess != 0 is true for both null and 1, so only an explicit 0 denies access to the
        // schema.
        return SqlOptionSources.ToSchemaOption(database, name, hasAccess != 0);
    }

    public static IReadOnlyList<ProviderOption> ToOptions(IEnumerable<(string Name, string StateDesc, int? HasAccess)> rows)
    {
        return rows.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).Select(row => ToOption(row.Name, row.StateDesc, row.HasAccess)).ToList();
    }

    public static readonly IReadOnlyCollection<string> All = [Databases, Schemas];
}
