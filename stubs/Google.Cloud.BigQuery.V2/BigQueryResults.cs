// Stand-in for Google.Cloud.BigQuery.V2.BigQueryResults and BigQueryRow: the rows of a finished query with their
// schema, values in .NET types (the REST API's JSON cells converted by their field type).
using System.Collections;
using System.Globalization;
using Google.Apis.Bigquery.v2.Data;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.BigQuery.V2;

public sealed class BigQueryResults : IEnumerable<BigQueryRow>
{
    private readonly IReadOnlyList<BigQueryRow> _rows;

    /// <summary>
    /// Holds every row already read, whereas the library's results fetch further pages from the job
    /// as they are enumerated.
    /// </summary>
    public BigQueryResults(TableSchema schema, IReadOnlyList<BigQueryRow> rows)
    {
        Schema = schema;
        _rows = rows;
    }

    public TableSchema Schema { get; }

    public IEnumerator<BigQueryRow> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BigQueryRow
{
    private readonly object?[] _values;

    public BigQueryRow(TableSchema schema, object?[] values)
    {
        Schema = schema;
        _values = values;
    }

    public TableSchema Schema { get; }

    public object? this[int index] => _values[index];

    public object? this[string name]
    {
        get
        {
            for (var i = 0; i < Schema.Fields.Count; i++)
                if (Schema.Fields[i].Name == name)
                    return _values[i];
            throw new KeyNotFoundException($"No field '{name}' in the result schema.");
        }
    }
}

/// <summary>The JSON cells of the REST API (<c>{"f":[{"v":…}]}</c>) as .NET values.</summary>
internal static class BigQueryValues
{
    internal static object?[] Row(IList<TableFieldSchema> fields, JObject row)
    {
        var cells = row["f"] as JArray ?? [];
        var values = new object?[fields.Count];
        for (var i = 0; i < fields.Count && i < cells.Count; i++)
            values[i] = Field(fields[i], cells[i]["v"]);
        return values;
    }

    private static object? Field(TableFieldSchema field, JToken? value)
    {
        if (value == null || value.Type == JTokenType.Null)
            return null;
        if (string.Equals(field.Mode, "REPEATED", StringComparison.OrdinalIgnoreCase))
            return (value as JArray ?? []).Select(item => Single(field, item["v"])).ToArray();
        return Single(field, value);
    }

    private static object? Single(TableFieldSchema field, JToken? value)
    {
        if (value == null || value.Type == JTokenType.Null)
            return null;
        if (value is JObject record)
        {
            var inner = Row(field.Fields ?? [], record);
            return (field.Fields ?? []).Select((f, i) => (f.Name, Value: inner[i])).ToDictionary(p => p.Name, p => p.Value);
        }

        var text = (string)value!;
        var invariant = CultureInfo.InvariantCulture;
        // NUMERIC and BIGNUMERIC come out as decimal, or as the text when decimal cannot parse it,
        // where the library gives BigQueryNumeric and BigQueryBigNumeric.
        return field.Type?.ToUpperInvariant() switch
        {
            "INTEGER" or "INT64" => long.Parse(text, invariant),
            "FLOAT" or "FLOAT64" => double.Parse(text, invariant),
            "BOOLEAN" or "BOOL" => bool.Parse(text),
            "NUMERIC" or "BIGNUMERIC" => decimal.TryParse(text, NumberStyles.Float, invariant, out var number) ? number : text,
            "TIMESTAMP" => DateTime.UnixEpoch.AddTicks(long.Parse(text, invariant) * 10),
            "DATE" => DateTime.ParseExact(text, "yyyy-MM-dd", invariant),
            "DATETIME" => DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind),
            "TIME" => TimeSpan.Parse(text, invariant),
            "BYTES" => Convert.FromBase64String(text),
            _ => text
        };
    }
}
