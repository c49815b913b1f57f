using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// A JSON object with Python dict semantics: ordered keys (<see cref="Items" /> is the Python dict.items()); keys are unique,
/// a repeated key keeps the FIRST position with the LAST value, the one dict assignment rule.
/// </summary>
internal sealed class PyDict
{
    /// <summary>
    /// _order holds insertion order and _values holds lookup. Only Set adds keys, so the two always
    /// hold the same keys.
    /// </summary>
    private readonly List<string> _order = [];
    private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

    public int Count => _order.Count;

    /// <summary>
    /// Values are read during enumeration, so later Set calls show up unless the items are
    /// snapshotted.
    /// </summary>
    public IEnumerable<KeyValuePair<string, object>> Items => _order.Select(k => new KeyValuePair<string, object>(k, _values[k]));

    public IEnumerable<string> Keys => _order;

    public bool Contains(string key) => _values.ContainsKey(key);

    /// <summary>
    /// A missing key and a key set to null both return null; Contains tells them apart.
    /// </summary>
    public object Get(string key) => _values.GetValueOrDefault(key);

    /// <summary>Assignment: a new key joins the end of the order; an existing key keeps its position and takes the last value.</summary>
    public void Set(string key, object value)
    {
        if (!_values.ContainsKey(key)) _order.Add(key);
        _values[key] = value;
    }
}

/// <summary>
/// The helpers switch on the types Parse produces: null, bool, long, BigInteger, double, string,
/// List&lt;object&gt; and PyDict.
/// </summary>
internal static class MilvusJson
{
    /// <summary>Bounds how deeply a parsed document may nest.</summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 512 };

    /// <summary>
    /// Parses a UTF-8 JSON document into the Python-json value model: <c>null</c>, <c>bool</c>, <c>long</c>,
    /// <c>double</c>, string, <c>List&lt;object&gt;</c> and <see cref="PyDict" />. A number with a fraction or exponent is a
    /// <c>double</c>, otherwise a <c>long</c>, overflowing into <c>BigInteger</c> -- Python json parsed any integer unbounded.
    /// </summary>
    public static object Parse(string json)
    {
        // The document is disposed on return, which is fine because FromElement copies everything
        // into plain objects first.
        using var doc = JsonDocument.Parse(json, DocumentOptions);
        return FromElement(doc.RootElement);
    }

    public static object FromElement(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object =>
            // JsonElement.EnumerateObject can carry a duplicate name; assignment keeps Python json's last-value-first-position.
            e.EnumerateObject().Aggregate(new PyDict(), (d, p) =>
            {
                d.Set(p.Name, FromElement(p.Value));
                return d;
            }),
        JsonValueKind.Array => e.EnumerateArray().Select(FromElement).ToList<object>(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => ParseNumber(e.GetRawText()),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>A number token as Python json read it: with a fraction or exponent it is a <c>double</c>, otherwise a <c>long</c> (one past <c>long.MaxValue</c> widens to <c>BigInteger</c>).</summary>
    internal static object ParseNumber(string raw) =>
        raw.IndexOfAny(['.', 'e', 'E']) >= 0
            ? double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture)
            : long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)
                ? l
                : BigInteger.Parse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

    /// <summary>Python truthiness: <c>null</c>, <c>false</c>, 0, <c>0.0</c>, empty string, list and object are false, the rest true.</summary>
    public static bool Truthy(object v) => v switch
    {
        null => false,
        bool b => b,
        long l => l != 0,
        BigInteger i => !i.IsZero,
        double d => d != 0,
        string s => s.Length > 0,
        List<object> a => a.Count > 0,
        PyDict o => o.Count > 0,
        _ => true
    };

    /// <summary>Python <c>a or b</c>: the left operand if truthy, else the right one.</summary>
    public static object Or(object v, object fallback) => Truthy(v) ? v : fallback;

    /// <summary>The items an emitter loop walks: a list as is, a string one character each, an object its keys, falsy empty -- Python's <c>for x in name_list or []</c>. Anything else is an error.</summary>
    public static IEnumerable<object> Iterate(object v, string what) => !Truthy(v)
        ? []
        : v is List<object> list
            ? list
            : v is string s
                ? s.Select(c => (object)c.ToString())
                : v is PyDict o
                    ? o.Keys
                    : throw new MilvusScanException($"{what}: expected a list, got {TypeName(v)}");

    /// <summary>A bool as <c>true</c>/<c>false</c> text, everything else untouched.</summary>
    public static object YesNo(object v) => v is bool b ? YesNo(b) : v;

    /// <summary>
    /// Lowercase JSON spellings, unlike the True/False of PyStr.
    /// </summary>
    public static string YesNo(bool b) => b ? "true" : "false";

    /// <summary>An empty string becomes null, any other value stays as is.</summary>
    public static object Nz(object v) => v is string s && s.Length == 0 ? null : v;

    /// <summary>Python <c>==</c> against the integer <paramref name="n" />: a number or bool equal to it; anything else is not.</summary>
    public static bool NumEquals(object v, long n) => v switch
    {
        long l => l == n,
        BigInteger i => i == n,
        double d => d == n,
        bool b => (b ? 1 : 0) == n,
        _ => false
    };

    /// <summary>Python <c>int()</c> over the value model: long as is, bool as 0/1, a finite double truncated toward zero, an integral string; null when it is not whole.</summary>
    public static long? AsInt(object v) => v switch
    {
        long l => l,
        bool b => b ? 1 : 0,
        // int() truncates toward zero and takes unbounded inputs; the cast covers the representable range.
        double d when double.IsFinite(d) && Math.Abs(d) < 9.2e18 => (long)Math.Truncate(d),
        string s => ParsePythonInt(s),
        _ => null
    };

    /// <summary>Python <c>int(s)</c> for a string, base 10 (the Python 3.6+ digit underscores included), null past <see cref="long" /> -- a fractional, exponent or empty string raises in Python too, so it is not a whole integer.</summary>
    private static long? ParsePythonInt(string s)
    {
        // Surrounding whitespace is accepted, as Python int() accepts it.
        var t = s.Trim();
        if (t.Length == 0) return null;
        var sign = 1;
        var pos = 0;
        if (t[0] is '+' or '-')
        {
            sign = t[0] == '-' ? -1 : 1;
            pos = 1;
        }

        // The first and last characters must be digits, so a lone sign, a leading or trailing
        // underscore, or a sign followed by an underscore all give null. For example, "-1_000"
        // gives -1000, while "_1" gives null.
        if (pos >= t.Length || !char.IsAsciiDigit(t[pos]) || !char.IsAsciiDigit(t[^1])) return null;
        // PEP 515 underscores: only between two digits.
        var digits = new System.Text.StringBuilder(t.Length);
        // pos - 1 is always a valid index here because the first character was checked to be a
        // digit.
        for (; pos < t.Length; pos++)
            if (char.IsAsciiDigit(t[pos])) digits.Append(t[pos]);
            else if (t[pos] != '_' || !char.IsAsciiDigit(t[pos - 1]) || pos + 1 >= t.Length || !char.IsAsciiDigit(t[pos + 1])) return null;
        // The unsigned digits must fit in a long before the sign is applied; otherwise the result
        // is null.
        return long.TryParse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var magnitude) ? sign * magnitude : null;
    }

    /// <summary>str() of the value model: strings raw, floats via Python float repr, ints exact, containers as JSON.</summary>
    public static string PyStr(object v) => v switch
    {
        null => "None",
        string s => s,
        bool b => b ? "True" : "False",
        long l => l.ToString(CultureInfo.InvariantCulture),
        BigInteger i => i.ToString(CultureInfo.InvariantCulture),
        double d => FloatRepr(d, false),
        _ => Dump(v, false, false)
    };

    /// <summary>json.dumps(v, sort_keys=True) for a truthy v, None otherwise.</summary>
    public static string JDump(object v) => Truthy(v) ? Dump(v, true, false) : null;

    /// <summary>json.dumps over the value model: ", " item separator, ": " key separator (the json.dumps defaults).</summary>
    public static string Dump(object v, bool sortKeys = false, bool ensureAscii = false)
    {
        var sb = new System.Text.StringBuilder();
        Write(sb, v, sortKeys, ensureAscii);
        return sb.ToString();
    }

    private static void Write(System.Text.StringBuilder sb, object v, bool sortKeys, bool ensureAscii)
    {
        switch (v)
        {
            case null:
                sb.Append("null");
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case long l:
                sb.Append(l.ToString(CultureInfo.InvariantCulture));
                break;
            // Parse never produces int, but an int placed into a list or PyDict still serializes.
            case int i:
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
                break;
            case BigInteger bi:
                sb.Append(bi.ToString(CultureInfo.InvariantCulture));
                break;
            // Uses the NaN and Infinity spellings that json.dumps emits by default.
            case double d:
                sb.Append(FloatRepr(d, true));
                break;
            case string s:
                WriteString(sb, s, ensureAscii);
                break;
            case List<object> list:
                sb.Append('[');
                for (var k = 0; k < list.Count; k++)
                {
                    if (k > 0) sb.Append(", ");
                    Write(sb, list[k], sortKeys, ensureAscii);
                }

                sb.Append(']');
                break;
            case PyDict o:
                // ToList snapshots the items first, so iterating does not walk live dictionary state.
                var pairs = sortKeys ? o.Items.OrderBy(kv => kv.Key, PyStringComparer.Instance).ToList() : o.Items.ToList();
                sb.Append('{');
                for (var k = 0; k < pairs.Count; k++)
                {
                    if (k > 0) sb.Append(", ");
                    WriteString(sb, pairs[k].Key, ensureAscii);
                    sb.Append(": ");
                    Write(sb, pairs[k].Value, sortKeys, ensureAscii);
                }

                sb.Append('}');
                break;
            // Any type outside the value model, such as char or decimal, throws instead of being
            // written.
            default:
                throw new InvalidOperationException($"MilvusJson cannot serialize {v.GetType().Name}");
        }
    }

    private static void WriteString(System.Text.StringBuilder sb, string s, bool ensureAscii)
    {
        sb.Append('"');
        foreach (var c in s)
            switch (c)
            {
                // The short escapes are those of json.dumps; '/' is left as is.
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20 || ensureAscii && c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }

        sb.Append('"');
    }

    /// <summary>Python float repr: shortest round-trip digits (.NET "R"), and fixed notation for 1e-4 &lt;= |v| &lt; 1e16, scientific (At least two exponent digits with sign) otherwise; optional <c>Infinity</c>/<c>NaN</c> spellings (json) or lowercase <c>inf</c>/<c>nan</c> (str()).</summary>
    internal static string FloatRepr(double d, bool json)
    {
        if (double.IsNaN(d)) return json ? "NaN" : "nan";
        if (double.IsInfinity(d)) return (d < 0 ? "-" : "") + (json ? "Infinity" : "inf");
        // Zero is handled here because the digit walk below has no nonzero digit to place; the
        // sign of -0.0 is kept.
        if (d == 0) return double.IsNegative(d) ? "-0.0" : "0.0";

        // "R" gives the shortest round-trip digits, sometimes with an exponent, e.g. 1E-05 or
        // 1.2345E+20.
        var r = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
        var exp = 0;
        var ei = r.IndexOfAny(['E', 'e']);
        if (ei >= 0)
        {
            exp = int.Parse(r[(ei + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            r = r[..ei];
        }

        var dot = r.IndexOf('.');
        var intLen = dot >= 0 ? dot : r.Length;
        var digits = r.Replace(".", "", StringComparison.Ordinal);
        // Leading zeros come from values below 1, and trailing zeros are dropped as well. For
        // example, 0.001 gives digits 0001 with leading 3, trimmed to 1 with sci -3; 100 gives
        // digits 1 with sci 2.
        var leading = digits.Length - digits.TrimStart('0').Length;
        digits = digits.Trim('0');
        if (digits.Length == 0) return double.IsNegative(d) ? "-0.0" : "0.0";

        // The value is digits x 10^(decimal point - digit count); the scientific form's exponent drops the leading zeros.
        var sci = intLen - 1 + exp - leading;
        var sb = new System.Text.StringBuilder();
        if (d < 0) sb.Append('-');
        // Fixed notation covers 1e-4 <= |v| < 1e16, as Python repr does. For example, 1.2345E+20
        // becomes 1.2345e+20 and 0.00012 stays 0.00012.
        if (sci is >= -4 and < 16)
        {
            if (sci >= 0)
            {
                // For example, digits 1235 with sci 2 give 123.5, and digits 1 with sci 15 are
                // padded to 1000000000000000.0.
                var ip = digits.Length > sci + 1 ? digits[..(sci + 1)] : digits.PadRight(sci + 1, '0');
                var fp = digits.Length > sci + 1 ? digits[(sci + 1)..] : "0";
                sb.Append(ip).Append('.').Append(fp);
            }
            else
            {
                // For example, digits 15 with sci -2 give 0.015.
                sb.Append("0.").Append('0', -sci - 1).Append(digits);
            }
        }
        else
        {
            sb.Append(digits[0]);
            if (digits.Length > 1) sb.Append('.').Append(digits[1..]);
            // At least two exponent digits, e.g. 1e-05 or 1e+300.
            sb.Append('e').Append(sci < 0 ? '-' : '+').Append(Math.Abs(sci).ToString("00", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Python-flavoured names for error messages; anything outside the value model shows its .NET
    /// type name.
    /// </summary>
    public static string TypeName(object v) => v switch
    {
        null => "null",
        bool => "bool",
        long or BigInteger => "int",
        double => "float",
        string => "string",
        List<object> => "list",
        PyDict => "object",
        _ => v.GetType().Name
    };
}
