using Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Connection identity for one database. Records compare by value, so equal driver, host, port and
/// db share one column map.
/// </summary>
public record DbKey(string Driver, string Host, string Port, string Db);

public class DbRelationsHandler
{
    private readonly ILogger<DbRelationsHandler> _logger;

    // DbKey -> (Key = (table_name, field_name), Value = DataBaseColumnId)
    private readonly Dictionary<DbKey, Dictionary<(string tableName, string columnName), string>> _allColumns;
    
    public DbRelationsHandler(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<DbRelationsHandler>();
        _allColumns = new Dictionary<DbKey, Dictionary<(string tableName, string columnName), string>>();
    }
    
    /// <summary>
    /// Adds db columns to the dictionary with a generated ID for a specific database key and returns their ids.
    /// </summary>
    /// <param name="dbKey"></param>
    /// <param name="tableName"></param>
    /// <param name="columnName"></param>
    private string AddColumn(DbKey dbKey, string tableName, string columnName)
    {
        if (!_allColumns.ContainsKey(dbKey))
        {
            _allColumns[dbKey] = new Dictionary<(string tableName, string columnName), string>();
        }

        var tableColumns = _allColumns[dbKey];
        var columnKey = (tableName, columnName);
        
        if (!tableColumns.ContainsKey(columnKey))
        {
            // The column id is the table hash plus "-" plus the raw column name, so all columns of
            // one table share that hash as a prefix.
            var colId = IdGenerator.GenerateId(dbKey, tableName) + "-" + columnName;
            tableColumns[columnKey] = colId;
        }

        return tableColumns[columnKey];
    }

    /// <summary>
    /// Extracts all distinct database tables from the relationship dictionary.
    /// </summary>
    /// <returns>
    /// List of tables, each with its unique identifier (ID), table name and connection details.
    /// </returns>
    public List<DbTable> GetAllDbTables()
    {
        var dbTables = new List<DbTable>();
        var seenIds = new HashSet<string>();

        foreach (var dbKeyPair in _allColumns)
        {
            var dbKey = dbKeyPair.Key;
            foreach (var tableColumnPair in dbKeyPair.Value)
            {
                var (tableName, _) = tableColumnPair.Key;
                // The table id is recomputed from the same inputs as the column-id prefix. seenIds
                // keeps one row per table, since the map holds one entry per column.
                var id = IdGenerator.GenerateId(dbKey, tableName);

                if (!seenIds.Contains(id))
                {
                    dbTables.Add(new DbTable(id, tableName, dbKey.Driver, dbKey.Host, dbKey.Port, dbKey.Db));
                    seenIds.Add(id);
                }
            }
        }
        return dbTables;
    }
    
    /// <summary>
    /// Retrieves all columns with their column IDs, table IDs and column names
    /// from the internal data structure (_allColumns).
    /// </summary>
    /// <returns>
    /// List of columns, each with its columnId, the id of its table and its column name.
    /// </returns>
    public List<DbTableColumn> GetAllDbColumns()
    {
        var dbColumns = new List<DbTableColumn>();
        foreach (var dbKeyPair in _allColumns)
        {
            var dbKey = dbKeyPair.Key;
            foreach (var tableColumnPair in dbKeyPair.Value)
            {
                var (tableName, columnName) = tableColumnPair.Key;
                var columnId = tableColumnPair.Value;

                // Same hash as the column-id prefix, so each column points at the table row that
                // GetAllDbTables emits.
                var tableId = IdGenerator.GenerateId(dbKey, tableName);
                dbColumns.Add(new DbTableColumn(columnId, tableId, columnName));
            }
        }
        return dbColumns;
    }

    /// <summary>
    /// Links each app field to a database column and registers that column as it goes. Call this
    /// before GetAllDbTables or GetAllDbColumns, because they only read what it has collected.
    /// </summary>
    public List<Relation> GenerateRelations(List<AppMetadata> appMetadata)
    {
        var relations = new List<Relation>();

        foreach (var single in appMetadata)
        {
            foreach (var table in single.Tables)
            {
                var connectionInfo = table.ConnectionInfo;
                _logger.LogDebug("Scanned table: {ScannedTable}", table.ToRow().ToString());
                // Missing connection parameters leave their part of the key null, and those tables
                // still get grouped and hashed under that key.
                var connInfoParams = connectionInfo.parameters();
                connInfoParams.TryGetValue("host", out var host);
                connInfoParams.TryGetValue("port", out var port);
                connInfoParams.TryGetValue("driver", out var driver);
                connInfoParams.TryGetValue("db", out var db);


                var dbKey = new DbKey(driver, host, port, db);
                // A table with null Fields adds no relations and no columns.
                foreach (var field in table.Fields ?? new List<Field>())
                {
                    var columnId = AddColumn(dbKey, table.TableName, field.Name);

                    relations.Add(new Relation(
                        new RelationKey(field.UniqueId, true),
                        new RelationKey(columnId, true),
                        "core_hasDataSource"
                    ));
                }
            }
        }

        return relations;
    }
}
