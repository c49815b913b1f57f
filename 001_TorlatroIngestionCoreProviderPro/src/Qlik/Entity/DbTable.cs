/*
 * Row types for database tables and their columns. The primary constructors copy each argument
 * into a settable property, and each row is keyed by the given Id with nothing added.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class DbTable(string id, string name, string driver, string host, string port, string db) : IRowable
{
    public string Id { get; set; } = id;
    public string Name { get; set; } = name;
    public string Driver { get; set; } = driver;
    public string Host { get; set; } = host;
    public string Port { get; set; } = port;
    public string Db { get; set; } = db;

    public string UniqueId => Id;

    public object[] ToRow() => [
        Id, Name, Driver, Host, Port, Db
    ];
}

/// <summary>
/// TableId is stored as given. It is not checked against any DbTable.
/// </summary>
public class DbTableColumn(string id, string tableId, string? name) : IRowable
{
    public string Id { get; set; } = id;
    public string TableId { get; set; } = tableId;
    public string? Name { get; set; } = name;

    public string UniqueId => Id;

    public object[] ToRow() => [
        Id, TableId, Name
    ];
}
