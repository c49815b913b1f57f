/*
 * Connects to SQL Server or Azure SQL and offers no option listing. Open caches whether the server
 * is Azure SQL. ChangeDatabase then switches in place on plain SQL Server, and otherwise closes,
 * stores the name and reopens, so that OpenConnection can add the name to the connection string.
 * Each command gets the configured query timeout.
 */
using System.Text;
using System.Threading;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Data.SqlClient;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
    public sealed class MsSqlSsrsProvider : SqlAbstractProvider<SqlConnection, SqlDataReader, SqlTransaction>
    {
        private readonly MsSqlProviderConnectionOptions _connectionOptions;
        public const string Key = "core_ssrs";
        public const string Version = "1.0.0";
        /// <summary>
        /// Null until the first Open runs the edition query; cached after that and never reset
        /// here.
        /// </summary>
        private bool? _isAzureSql;
        /// <summary>
        /// Set by a reconnecting ChangeDatabase; OpenConnection reads it only when _isAzureSql is
        /// true.
        /// </summary>
        private string _databaseName;

        public MsSqlSsrsProvider(MsSqlProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
        {
            _connectionOptions = connectionOptions;
            Settings = settings;
        }

        public override async Task Open(CancellationToken ct = default)
        {
            await base.Open(ct);

            // ReSharper disable once ConstantConditionalAccessQualifier
            if (_isAzureSql == null)
                _isAzureSql = await GetIsAzureSql();
        }

        public override DatabaseProviderSettings Settings { get; }

        protected override async Task<SqlConnection> OpenConnection(CancellationToken ct)
        {
            var connectionStringBuilder = new StringBuilder();
            var connectionStringProperties = _connectionOptions.GetConnectionStringProperties();
            foreach (var connectionStringProperty in connectionStringProperties)
            {
                System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(connectionStringBuilder,
                    connectionStringProperty.Key, connectionStringProperty.Value);
                // The trailing ';' lets the Database pair appended below start as a separate pair.
                connectionStringBuilder.Append(';');
            }

            // For example, the name reports gives Database = "reports", and any inner quote is
            // doubled. Nothing is added on plain SQL Server or while the edition is still unknown.
            if (_isAzureSql == true && !string.IsNullOrWhiteSpace(_databaseName))
                connectionStringBuilder.Append($"Database = \"{_databaseName.Replace("\"", "\"\"")}\"");

            var connection = new SqlConnection(connectionStringBuilder.ToString());

            try
            {
                await connection.OpenAsync(ct);
            }
            catch (Exception innerException)
            {
                throw new Exception(
                    $"Cannot open connection to MsSql: {innerException.Message} {innerException.InnerException?.Message} {innerException.InnerException?.InnerException?.Message}");
            }

            return connection;
        }

        public override async Task ChangeDatabase(string databaseName)
        {
            // Null, before the first Open, also takes the reconnect path below.
            if (_isAzureSql == false)
            {
                await base.ChangeDatabase(databaseName);
                return;
            }

            await Close();
            // Must be set before Open, because OpenConnection reads it while building the
            // connection string.
            _databaseName = databaseName;
            // Reopens with no cancellation token.
            await Open();
        }

        protected override System.Data.Common.DbCommand CreateCommand()
        {
            var command = base.CreateCommand();
            command.CommandTimeout = _connectionOptions.QueryTimeoutSec;

            return command;
        }

        private async Task<bool?> GetIsAzureSql()
        {
            await using var command = Connection.CreateCommand();

            command.CommandText = "select SERVERPROPERTY('Edition')";
            var result = await command.ExecuteScalarAsync();

            // True only for the "SQL Azure" edition, compared case-insensitively; a null result
            // gives false.
            return result != null && result.ToString().Equals("sql azure", StringComparison.OrdinalIgnoreCase);
        }
    }
}
