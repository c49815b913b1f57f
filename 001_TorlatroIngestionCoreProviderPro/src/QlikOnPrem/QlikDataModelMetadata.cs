using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Decodes the <c>GetDataModelMetadata</c> payload into tables and fields. Each <c>tables[]</c> entry — a real
/// table or a synthetic <c>$Syn</c> table the engine builds to join related tables — maps 1:1 onto a
/// <see cref="QlikTable"/>; each <c>fields[]</c> entry maps onto the field(s) it spans.
/// </summary>
/// <remarks>
/// Synthetic tables are retained even when flagged is_system; other is_system tables and fields are
/// dropped. A field belongs to every table listed in <c>src_tables</c>; it is a key when it spans two or
/// more tables or carries the <c>$key</c> tag. Profiling values (duplicates, non-nulls, information
/// density, subset ratio) are left unset here.
/// </remarks>
internal static class QlikDataModelMetadata
{
    /// <summary>Engine-synthesized table-name prefix.</summary>
    private const string SyntheticPrefix = "$Syn";

    /// <summary>
    /// A decoded body is data when it carries at least one table, a non-empty <c>reload_meta</c> object,
    /// or a positive <c>static_byte_size</c>.
    /// </summary>
    internal static bool HasMetadata(JToken? body)
    {
        // Anything other than a JSON object, including null, is treated as having no metadata.
        if (body is not JObject o) return false;
        if (o["tables"] is JArray { Count: > 0 }) return true;
        return (o["reload_meta"] is JObject rm && rm.HasValues)
               || (SafeJson.Val<long>(o["static_byte_size"]) ?? 0) > 0;
    }

    /// <summary>An engine-synthesized ($Syn*) table.</summary>
    internal static bool IsSyntheticName(string? name) =>
        name is not null && name.StartsWith(SyntheticPrefix, StringComparison.Ordinal);

    internal static List<QlikTable> MapTables(string appId, JToken body)
    {
        var result = new List<QlikTable>();
        var byName = new Dictionary<string, QlikTable>(StringComparer.Ordinal);
        // Duplicate table names keep only the first entry. Fields are attached by name, so a
        // second entry would be unreachable.
        foreach (var t in body["tables"] as JArray ?? new JArray())
        {
            var name = t["name"]?.ToString();
            if (string.IsNullOrEmpty(name) || byName.ContainsKey(name)) continue;
            var synthetic = IsSyntheticName(name);
            // Synthetic tables are kept even when flagged as system because they carry the key
            // fields that join real tables.
            if (SafeJson.Val<bool>(t["is_system"]) == true && !synthetic) continue; // engine-internal non-column tables
            var table = new QlikTable
            {
                AppId = appId, TableName = name,
                RowCount = ClampToInt(SafeJson.Val<long>(t["no_of_rows"])),
                IsSynthetic = synthetic, Fields = new List<QlikField>(),
            };
            result.Add(table);
            byName[name] = table;
        }

        foreach (var f in body["fields"] as JArray ?? new JArray())
        {
            var name = f["name"]?.ToString();
            if (string.IsNullOrEmpty(name) || (SafeJson.Val<bool>(f["is_system"]) == true && !IsSyntheticName(name))) continue;
            // Source tables that were dropped or unknown are ignored. A field is skipped when none
            // of its tables survived.
            var span = (f["src_tables"] as JArray ?? new JArray()).Select(s => s.ToString()).Where(byName.ContainsKey).Distinct(StringComparer.Ordinal).Select(s => byName[s]).ToList();
            if (span.Count == 0) continue;
            var tags = (f["tags"] as JArray ?? new JArray()).Select(x => x.ToString()).Where(x => x.Length > 0).ToList();
            // A key is derived from the tables actually kept. A field listed in two tables, one of
            // them dropped, is not a key unless it is tagged $key.
            var isKey = span.Count >= 2 || tags.Contains("$key", StringComparer.Ordinal);
            var isNumeric = SafeJson.Val<bool>(f["is_numeric"]) == true || tags.Contains("$numeric", StringComparer.Ordinal);
            var distinctCount = ClampToInt(SafeJson.Val<long>(f["cardinal"]));
            foreach (var table in span)
            {
                table.Fields.Add(new QlikField
                {
                    AppId = appId,
                    TableName = table.TableName,
                    Name = name,
                    IsKey = isKey,
                    IsNumeric = isNumeric,
                    RowCount = table.RowCount,
                    DistinctValues = distinctCount,
                    HasDuplicates = null,
                    NonNulls = null,
                    InformationDensity = null,
                    SubsetRatio = null,
                    Tags = tags.ToList(),
                });
            }
        }
        // FieldCount is set only after every field is attached, and counts per-table copies.
        foreach (var table in result) table.FieldCount = table.Fields.Count;
        return result;
    }

    private static int ClampToInt(long? value) =>
        value.HasValue && value.Value >= 0 ? (int)Math.Min(value.Value, int.MaxValue) : 0;
}
