using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

public static class HiveNaming
{
    /// The platform's name limit: longer names are cut to it.
    public const int MaxNameLength = 200;

    /// The platform's key limit. Longer keys are hashed, keeping 817 characters of
    /// readable head.
    public const int MaxKeyLength = 850;
    /// <summary>
    /// 817 + 1 for '|' + 32 hex characters of the MD5 hash = 850, exactly MaxKeyLength.
    /// </summary>
    private const int KeyHashHead = 817;

    /// Caps the name at MaxNameLength; null passes through.
    public static string CapName(string? name) =>
        name is null || name.Length <= MaxNameLength ? name! : name[..MaxNameLength];

    /// Like CapName, but a blank or whitespace-only name takes the fallback (capped with it).
    public static string CapName(string? name, string fallback) =>
        string.IsNullOrWhiteSpace(name) ? CapName(fallback) : CapName(name);

    public static string GuardKey(string key)
    {
        // An empty key or one within the limit is returned unchanged. Only a key longer than 850
        // is rewritten, and always to exactly 850 characters.
        if (string.IsNullOrEmpty(key) || key.Length <= MaxKeyLength)
        {
            return key;
        }

        // The hash only shortens the key; it is written as lowercase hex.
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // Keys that share the same first 817 characters stay distinct through the hash of the
        // whole key.
        return key[..KeyHashHead] + "|" + hash;
    }

    /// Keys are '|'-delimited, so a '|' inside a component is escaped as %7C.
    public static string EncodeKeyComponent(string value) => value.Replace("|", "%7C");

    /// Splits a partition name ("event_date=2026-01-02/hour=9") into its parts, unescaping
    /// each value, and returns the decoded name with the list of values.
    public static (string Row, List<string> Values) DecodePartitionSpec(string spec)
    {
        var cells = new List<string>();
        var values = new List<string>();
        foreach (var part in spec.Split('/'))
        {
            var eq = part.IndexOf('=');
            // A segment without '=' is kept as it is and adds no value, so Values can be shorter
            // than the number of segments.
            if (eq < 0)
            {
                cells.Add(part);
                continue;
            }

            var column = part[..eq];
            // Only the value is unescaped, not the column name. For example,
            // "event_date=2026-01-02/hour=9" gives the values "2026-01-02" and "9".
            var value = Uri.UnescapeDataString(part[(eq + 1)..]);
            cells.Add($"{column}={value}");
            values.Add(value);
        }

        return (string.Join("/", cells), values);
    }

    public static string DatabaseKey(string db) =>
        GuardKey($"{db}|#|{HiveEntityKey.Database.ShortName}");

    public static string TableKey(string db, string table) =>
        GuardKey($"{db}|{table}|#|{HiveEntityKey.Table.ShortName}");

    public static string ViewKey(string db, string view) =>
        GuardKey($"{db}|{view}|#|{HiveEntityKey.View.ShortName}");

    /// <summary>
    /// Used for both table and view columns; the key always ends in TableColumn's "col".
    /// </summary>
    public static string ColumnKey(string db, string parent, string column) =>
        GuardKey($"{db}|{parent}|{column}|#|{HiveEntityKey.TableColumn.ShortName}");

    /// <summary>
    /// Only the spec is escaped. The db and table names, here and in the other keys, go in raw, so
    /// a '|' inside them is not escaped.
    /// </summary>
    public static string PartitionKey(string db, string table, string spec) =>
        GuardKey($"{db}|{table}|{EncodeKeyComponent(spec)}|#|{HiveEntityKey.Partition.ShortName}");

    public static string FunctionKey(string db, string function) =>
        GuardKey($"{db}|{function}|#|{HiveEntityKey.Function.ShortName}");
}
