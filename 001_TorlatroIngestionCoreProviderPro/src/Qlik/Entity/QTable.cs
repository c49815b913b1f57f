/*
 * Describes a table in an app's load model, along with its fields and connection details.
 * WebsocketWrapper sets AppId on each table and then stamps each field's TableId with the table's
 * UniqueId. ConnectionInfo.parameters pulls key=value pairs out of the quoted part of a connection
 * string.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class QTable : IRowable
{
    public string? AppId { get; set; }

    public string? DataconnectorName { get; set; }
    public string? BoxType { get; set; }
    public string? DatabaseName { get; set; }
    public string? OwnerName { get; set; }
    public string? TableName { get; set; }
    public string? TableAlias { get; set; }
    public string? Key { get; set; }
    public List<Field>? Fields { get; set; }
    public ConnectionInfo? ConnectionInfo { get; set; }
    public string? SelectStatement { get; set; }

    /// <summary>
    /// For AppId "a1", connection "c9" and table "Sales" this gives "a1-c9-Sales". Null parts
    /// become empty, as in "a1--Sales". AppId must be set before fields read this key.
    /// </summary>
    public string UniqueId => $"{AppId}-{ConnectionInfo?.Id}-{TableName}";

    public object[] ToRow() => [
        UniqueId, AppId, TableName, DatabaseName, DataconnectorName, BoxType, OwnerName, TableAlias, Key, Fields?.Count, ConnectionInfo?.Name, ConnectionInfo?.Id
    ];
}

public class Field : IRowable
{
    public string? TableId { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Alias { get; set; }
    public bool Selected { get; set; }

    /// <summary>
    /// Depends on TableId being assigned after deserialization. Until then the key starts with "-".
    /// </summary>
    public string UniqueId => $"{TableId}-{Id}";

    public object[] ToRow() => [
        UniqueId, TableId, Name, Alias, Selected
    ];
}

public class ConnectionInfo
{
    public string? Name { get; set; }
    public string? Id { get; set; }
    public string? TypeName { get; set; }
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Reads the text between the first and last double quote, splits it on ';' and drops empty
    /// pieces. Each piece is split at its first '=' only, so values may contain '='. Pieces without
    /// '=' are skipped, and a repeated key keeps its last value. For example, x "host=h;port=1;"
    /// gives {host:h, port:1}.
    /// </summary>
    public Dictionary<string, string> parameters()
    {
        if (ConnectionString == null)
        {
            return new Dictionary<string, string>();
        }

        var str = ConnectionString;
        var start = str.IndexOf("\"") + 1;
        var end = str.LastIndexOf("\"");
        // With no quote, start is -1+1=0 and end is -1. With exactly one quote at index i, start
        // is i+1 and end is i. Either way end < start, so an empty dictionary comes back.
        if (end < start)
        {
            return new Dictionary<string, string>();
        }

        var pairsString = str.Substring(start, end - start);
        var dict = new Dictionary<string, string>();

        foreach (var pair in pairsString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2)
                dict[kv[0]] = kv[1];
        }

        return dict;
    }
}
