using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
/// Fixture-backed <see cref="IRfcTableReader" /> for offline tests. Returns each row as a
/// dictionary keyed by RFC field name, with field and option selection applied the way
/// RFC_READ_TABLE would.
/// </summary>
public sealed class JsonFixtureTableReader : IRfcTableReader {
    /// <summary>
    /// Fixture file names are built as this directory plus the table name plus ".json", so each
    /// table needs a file named after it.
    /// </summary>
    private readonly string _fixtureDir;
    /// <summary>
    /// Table names are looked up case-insensitively, so "dd03l" and "DD03L" share one parsed
    /// fixture. Column names inside a fixture are matched ordinally.
    /// </summary>
    private readonly Dictionary<string, TableFixture> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A table fixture: column widths describe the fixed-position record layout
    /// (like the real RFC_READ_TABLE DATA offset/length scheme); rows are stored
    /// as one value per column and laid out into the fixed-width record on read.
    /// </summary>
    private sealed record TableFixture(
        Dictionary<string, int> Widths,
        Dictionary<string, int> ColIndex,
        List<string[]> Rows);

    public JsonFixtureTableReader(string fixtureDir) {
        _fixtureDir = fixtureDir ?? throw new ArgumentNullException(nameof(fixtureDir));
    }

    /// <summary>
    /// Parses a table's fixture once and caches it. Later reads never touch the file again, so
    /// edits to a fixture during a run are not seen.
    /// </summary>
    private TableFixture Load(string table) {
        if (_cache.TryGetValue(table, out TableFixture? cached)) {
            return cached;
        }
        string path = Path.Combine(_fixtureDir, table + ".json");
        if (!File.Exists(path)) {
            // Missing fixture = table not present on this release.
            throw new FileNotFoundException($"SAP BW fixture not found for table {table}: {path}", path);
        }
        JObject doc = JObject.Parse(File.ReadAllText(path));
        // A missing "fields" or "rows" array yields an empty table rather than an error.
        JArray fieldsJson = doc["fields"] as JArray ?? new JArray();
        var widths = new Dictionary<string, int>(StringComparer.Ordinal);
        var colIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var order = 0;
        foreach (JToken f in fieldsJson) {
            var name = f.Value<string?>("name") ?? "";
            // A field without a "length" gets width 0 and always reads back as an empty string. A
            // duplicate name keeps the last width and position.
            widths[name] = f.Value<int?>("length") ?? 0;
            colIndex[name] = order++;
        }
        var rows = new List<string[]>();
        foreach (JToken r in doc["rows"] as JArray ?? new JArray()) {
            // JSON null becomes "", and numbers or booleans become their text. Each row must hold
            // at least as many values as there are fields, or indexing a column throws.
            rows.Add(((JArray)r).Select(c => c.Type == JTokenType.Null ? "" : c.ToString()).ToArray());
        }
        var fixture = new TableFixture(widths, colIndex, rows);
        _cache[table] = fixture;
        return fixture;
    }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ReadTable(
        string table, IReadOnlyList<string> fields,
        IReadOnlyList<string>? options = null, int rowCount = 0) {

        TableFixture tableFix = Load(table);
        // An unknown requested column throws. An unknown column in an option is ignored by the
        // filter below.
        foreach (string f in fields) {
            if (!tableFix.Widths.ContainsKey(f)) {
                throw new KeyNotFoundException($"column {f} not in fixture {table}");
            }
        }
        List<(string Field, string Expected)> parsed = ParseOptions(options);
        IReadOnlyList<string[]> matching = tableFix.Rows.Where(r =>
        {
            foreach ((string field, string expected) in parsed) {
                // A condition matches against the trimmed cell, so stored padding does not defeat
                // equality. All conditions must hold, which acts like AND.
                if (tableFix.ColIndex.TryGetValue(field, out int idx) && r[idx].Trim() != expected) {
                    return false;
                }
            }
            return true;
        }).ToList();
        // Values longer than their declared width are truncated into the fixed layout.
        var list = new List<IReadOnlyDictionary<string, string>>();
        // Each row is packed into one fixed-width record and then cut back by offset, so
        // truncation and trailing-space trimming behave like the live reader. For example, width 4
        // turns "ABCDEF" into "ABCD" and "AB" into "AB".
        foreach (string[] row in matching) {
            var sb = new StringBuilder();
            foreach (string field in fields) {
                int width = tableFix.Widths[field];
                string value = row[tableFix.ColIndex[field]];
                if (value.Length > width) {
                    value = value.Substring(0, width);
                }
                sb.Append(value.PadRight(width));
            }
            string wa = sb.ToString();
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            int offset = 0;
            foreach (string field in fields) {
                int width = tableFix.Widths[field];
                dict[field] = wa.Substring(offset, width).TrimEnd();
                offset += width;
            }
            list.Add(dict);
            // A rowCount of 0 or less means no limit. The limit applies after filtering.
            if (rowCount > 0 && list.Count >= rowCount) {
                break;
            }
        }
        return list;
    }

    /// <summary>
    /// An option without "=" is skipped. A value's surrounding quotes are stripped, but quotes
    /// escaped inside the value are not unescaped.
    /// </summary>
    private static List<(string Field, string Expected)> ParseOptions(IReadOnlyList<string>? options) {
        var result = new List<(string, string)>();
        foreach (string o in options ?? Array.Empty<string>()) {
            // very small SQL-expression subset: `FIELD = 'VALUE'`, with an optional leading `AND `
            string text = o.Trim();
            if (text.StartsWith("AND ", StringComparison.OrdinalIgnoreCase)) {
                text = text.Substring(4).TrimStart();
            }
            int eq = text.IndexOf('=');
            if (eq < 0) {
                continue;
            }
            var field = text.Substring(0, eq).Trim();
            var expected = text.Substring(eq + 1).Trim().Trim('\'').Trim();
            result.Add((field, expected));
        }
        return result;
    }
}
