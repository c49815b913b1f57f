/*
 * Connects to Azure SQL through Microsoft.Data.SqlClient, building the connection string from the
 * shared SQL Server options on every open. A database chosen through ChangeDatabase is kept in a
 * private field and appended as an override, so the options themselves are never changed.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class AzureSqlProvider : SqlAbstractProvider<SqlConnection, SqlDataReader, SqlTransaction>
    {
        public const string Key = "core_azure_sql";
        public const string Version = "1.0.0";

        private readonly MsSqlProviderConnectionOptions _connectionOptions;
        public AzureSqlProvider(MsSqlProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override DatabaseProviderSettings Settings { get; }

        /// <summary>
        /// Null until ChangeDatabase runs; while it is blank, the database comes only from the
        /// options.
        /// </summary>
        private string? _databaseName;
        protected override async Task<SqlConnection> OpenConnection(CancellationToken ct)
        {
            var connStr = new StringBuilder();
            foreach (var keyValue in _connectionOptions.GetConnectionStringProperties())
            {
                // Values are quoted where needed, so a value containing ';' stays one value.
                DbConnectionStringBuilder.AppendKeyValuePair(connStr, keyValue.Key, keyValue.Value);
            }

            if (!string.IsNullOrWhiteSpace(_databaseName))
            {
                // Appended last so it wins over any Database keyword from the options; the
                // separator before it is added as needed.
                DbConnectionStringBuilder.AppendKeyValuePair(connStr, "Database", _databaseName);
            }

            var connection = new SqlConnection(connStr.ToString());
            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception e)
            {
                // The new message joins the text of the exception and up to two inner levels.
                throw new Exception($"Cannot open connection to MsSql: {e.Message} {e.InnerException?.Message} {e.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        protected override DbCommand CreateCommand()
        {
            var cmd = base.CreateCommand();
            // Every command gets the query timeout in seconds from the options.
            cmd.CommandTimeout = _connectionOptions.QueryTimeoutSec;
            return cmd;
        }

        /// <summary>
        /// Changes the database context for an existing connection.
        /// </summary>
        public override async Task ChangeDatabase(string databaseName)
        {
            // Close, then store the name, then Open: OpenConnection reads _databaseName, so it
            // must be set before reopening, and the default token means the reopen cannot be
            // cancelled.
            await Close();
            _databaseName = databaseName;
            await Open(default(CancellationToken));
        }
    }
}
