/*
 * Connects to Teradata for the shared SQL provider base and offers one option source, a database
 * list. OpenConnection copies the connection options' property map into a connection string, opens
 * the connection and rethrows any failure as a single exception with a combined message.
 * GetOptions runs ListOptionsSql through the base helper GetNameOptions. IterateDatabases is
 * overridden to false.
 */
using System.Data.Common;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Microsoft.Extensions.Logging;
using Teradata.Client.Provider;

// ReSharper disable once CheckNamespace
namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public class TeradataSqlProvider(TeradataSqlProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings) : SqlAbstractProvider<TdConnection, TdDataReader, TdTransaction>, IProvideOptions
{
    public const string Key = "core_teradata";
    public const string Version = "1.0.0";

    private readonly TeradataSqlProviderConnectionOptions _connectionOptions = connectionOptions;

    public override DatabaseProviderSettings Settings { get; } = settings;

    public IReadOnlyCollection<string> OptionSources => ["sql.databases"];

    /// <summary>
    /// Leaves out system and utility databases by name and returns the rest sorted by DatabaseName.
    /// </summary>
    public const string ListOptionsSql = "SELECT DatabaseName FROM DBC.DatabasesV WHERE DatabaseName NOT IN ('DBC','SYSLIB','SYSUDTLIB','SYSSPATIAL','SystemFe','SYSBAR','SYSJDBC','SYSXML','TD_SYSFNLIB','TD_SYSXML','TD_SYSGPL','TD_SERVER_DB','TDQCD','TDStats','TDPUSER','TDMaps','Crashdumps','dbcmngr','LockLogShredder','SQLJ','Sys_Calendar','SysAdmin','External_AP','tdwm','PUBLIC','All','Default','EXTUSER') ORDER BY DatabaseName";

    public Task<IReadOnlyList<ProviderOption>> GetOptions(string source, IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
    {
        // The requested source, the single source name this provider serves and the listing query
        // are all passed to GetNameOptions. The parameters argument is not used.
        return GetNameOptions(source, "sql.databases", ListOptionsSql, ct);
    }

    public override bool IterateDatabases => false;

    protected override async Task<TdConnection> OpenConnection(CancellationToken ct)
    {
        var builder = new DbConnectionStringBuilder();
        // The property map also holds caller-supplied optional settings, so those reach the
        // connection string along with the fixed keys.
        foreach (var property in _connectionOptions.GetConnectionStringProperties())
        {
            // The builder quotes values where needed, so ';' or '=' inside a value is kept as data.
            builder[property.Key] = property.Value;
        }

        var connection = new TdConnection
        {
            ConnectionString = builder.ToString()
        };
        try
        {
            await connection.OpenAsync(ct);
        }
        catch (Exception exc)
        {
            // The message joins the exception's own message with those of up to two nested inner
            // exceptions; a missing level adds an empty string.
            throw new Exception(
                $"Cannot open connection to Teradata: {exc.Message} {exc.InnerException?.Message} {exc.InnerException?.InnerException?.Message}");
        }

        return connection;
    }
}
