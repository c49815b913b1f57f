using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

/// <summary>
/// JSON + arithmetic helpers shared by every source-specific Soda property provider.
///
/// Rounding is round-half-EVEN over the exact binary value (Python round() semantics),
/// and number rendering follows Python: an integral double is emitted as an integer,
/// a fractional double via repr semantics.
/// </summary>
internal static class SodaValues
{
    /// <summary>
    /// Names longer than this are cut to at most this many UTF-16 units by TruncateName.
    /// </summary>
    public const int NameMax = 200;
    /// <summary>
    /// Keys up to this length pass through FitKey unchanged.
    /// </summary>
    public const int KeyMax = 850;
    /// <summary>
    /// 817 prefix chars plus "|" plus 32 hex digits is exactly 850, so a hashed key never exceeds
    /// KeyMax.
    /// </summary>
    public const int KeyHashPrefix = 817;

    // Strings are kept verbatim (no date parsing), floats parse as double, and MaxDepth
    // is raised above Json.NET's default of 64 for deeply nested responses.
    public static readonly JsonSerializerSettings ParseSettings = new()
    {
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Double,
        MaxDepth = 128,
    };

    /// <summary>null for an empty/blank body, else the root token.</summary>
    public static JToken? Parse(string body) =>
        string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<JToken>(body, ParseSettings);

    /// <summary>True for missing, JSON null, and undefined (Python None check).</summary>
    public static bool IsNull(JToken? t) =>
        t is null || t.Type is JTokenType.Null or JTokenType.Undefined;

    /// <summary>Python truthiness of a json value (0, 0.0, "", [], null are falsy).</summary>
    public static bool Truthy(JToken? t) => t switch
    {
        null => false,
        JValue v => v.Type switch
        {
            JTokenType.Null or JTokenType.Undefined => false,
            JTokenType.String => ((string?)v.Value)?.Length > 0,
            JTokenType.Integer => Convert.ToDecimal(v.Value, System.Globalization.CultureInfo.InvariantCulture) != 0m,
            JTokenType.Float => Convert.ToDouble(v.Value, System.Globalization.CultureInfo.InvariantCulture) != 0.0,
            JTokenType.Boolean => (bool)v.Value!,
            _ => v.Value is not null,
        },
        JContainer c => c.HasValues,
        _ => true,
    };

    /// <summary>Python "a or b": the first truthy operand, else the LAST operand.</summary>
    public static JToken? Or(params JToken?[] values)
    {
        // An empty argument list returns null, matching no operand at all.
        JToken? last = null;
        foreach (JToken? v in values)
        {
            if (Truthy(v))
            {
                return v;
            }

            // Remembering each falsy operand makes an all-falsy call return the last one, e.g.
            // Or(0, "") gives "".
            last = v;
        }

        return last;
    }

    /// <summary>
    /// o[name]; a missing key or a non-object o comes back as null, while an explicit
    /// JSON null value is returned as its token.
    /// </summary>
    public static JToken? Get(JToken? o, string name) =>
        o is not JObject obj ? null : obj[name];

    /// <summary>an object, else a fresh empty one (replaces the providers' .get(name) or {})</summary>
    public static JObject Obj(JToken? t) => t as JObject ?? new JObject();

    /// <summary>a list's items, else an empty sequence</summary>
    public static IEnumerable<JToken> List(JToken? t) => t as JArray ?? System.Linq.Enumerable.Empty<JToken>();

    /// <summary>a raw str() cell: the JString payload, else null (str(None) would be "None")</summary>
    public static string? Str(JToken? t) => t is JValue v && v.Type == JTokenType.String ? (string?)v.Value : null;

    /// <summary>
    /// Text of a value, for identity keys and names: null for a missing value or JSON null,
    /// the payload for a string, compact JSON for any other value, and the JSON text for
    /// anything else.
    /// </summary>
    public static string? AsText(JToken? t) => t switch
    {
        null => null,
        JValue { Type: JTokenType.Null } => null,
        JValue { Type: JTokenType.String } v => (string?)v.Value,
        JValue v => PyJson(v, true),
        _ => t.ToString(Formatting.None),
    };

    /// <summary>
    /// A cell value: strings stay, integers and floats keep their type (rounding is explicit
    /// via Round2), booleans stay, null stays.  Objects and arrays serialise as compact JSON.
    /// </summary>
    public static object? Cell(JToken? t)
    {
        // JSON null and undefined both become a null cell, never the text "null".
        if (IsNull(t))
        {
            return null;
        }

        if (t is JValue v)
        {
            return v.Type switch
            {
                JTokenType.String => (string?)v.Value,
                JTokenType.Integer => v.Value,                       // never coerced
                JTokenType.Float => Convert.ToDouble(v.Value, System.Globalization.CultureInfo.InvariantCulture),
                JTokenType.Boolean => (bool)v.Value!,
                _ => v.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        // Only containers reach here, and they serialise in compact Python form, e.g. {"a":1}.
        return PyJson(t, true);
    }

    /// <summary>
    /// A cell value with a NUMERIC domain: JSON numbers stay numbers, whole-valued floats
    /// collapse to integers, and fractional floats keep their type for Round2.  Anything
    /// non-numeric (string, object, array, bool, null) is returned as Cell does.
    /// </summary>
    public static object? Num(JToken? t)
    {
        object? v = Cell(t);
        // A whole-valued float such as 3.0 becomes the long 3, while 3.5 stays a double.
        return v is double d && IsIntegral(d) ? (long)d : v;
    }

    /// <summary>Scalar leaf -> number-or-text via Num; containers serialise as spaced JSON</summary>
    public static object? Scalar(JToken? t) => t is JContainer ? PyJson(t, false) : Num(t);

    /// <summary>
    /// Round half to even to two decimals over the exact binary value, NOT
    /// Math.Round(d, 2, ToEven), which rounds over the shortest-roundtrip decimal.
    /// Large magnitudes take the Math.Round fast path.
    /// </summary>
    public static double Round2(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
        {
            return d;
        }

        // At 1e13 and above, |d| * 100 reaches about 2^50, near the 53-bit spacing, so little is
        // left for exact rounding to change.
        if (Math.Abs(d) >= 1e13)
        {
            return Math.Round(d, 2, MidpointRounding.ToEven);
        }

        // Exact decimal expansion of the double (pure integer arithmetic, no roundtrip).
        long bits = BitConverter.DoubleToInt64Bits(d);
        bool neg = bits < 0;
        // The 11 exponent bits sit above the 52 mantissa bits, and the sign bit makes bits
        // negative.
        int exp = (int)((bits >> 52) & 0x7FF);
        long mant = bits & 0xFFFFFFFFFFFFF;
        if (exp == 0)
        {
            // Subnormals share the smallest normal exponent but lack the implicit leading 1.
            exp = 1;   // subnormal: no implicit bit, fixed exponent
        }
        else
        {
            mant |= 1L << 52;
        }

        // 1075 is the bias 1023 plus the 52 fraction bits, so mant * 2^exp is the exact magnitude.
        exp -= 1075;   // |d| = mant * 2^exp, exactly
        System.Numerics.BigInteger n = new(mant);
        System.Numerics.BigInteger num = n * 100;   // |d| * 100 = num * 2^exp
        System.Numerics.BigInteger scaled;
        if (exp >= 0)
        {
            scaled = num << exp;   // already integral
        }
        else
        {
            int s = -exp;
            // A right shift truncates, and the remainder r decides the rounding.
            scaled = num >> s;
            System.Numerics.BigInteger r = num - (scaled << s);
            // Comparing r with half of 2^s finds the midpoint exactly, e.g. 0.125 gives 12.5 and
            // rounds to the even 12, so the result is 0.12.
            int cmp = r.CompareTo(System.Numerics.BigInteger.One << (s - 1));
            // Round up above half, and on a tie only when the truncated value is odd.
            if (cmp > 0 || (cmp == 0 && !scaled.IsEven))
            {
                scaled += 1;
            }
        }

        // The bound of 1e13 keeps scaled under 1e15, so the cast to long cannot overflow.
        double res = (long)scaled / 100.0;
        // The sign is applied after rounding, so -0.125 rounds to -0.12 like its magnitude.
        return neg ? -res : res;
    }

    /// <summary>
    /// An ingress percent cell: round for real-valued doubles, pass integral doubles and
    /// everything non-float (integers, strings, null) through unchanged — a null percent
    /// stays null.
    /// </summary>
    public static object? Pct(JToken? t)
    {
        // Integers, strings, booleans and null come back untouched.
        object? v = Cell(t);
        if (!(v is double d) || double.IsNaN(d) || double.IsInfinity(d))
        {
            return v;
        }

        // The integer check is on the ROUNDED value.
        double r = Round2(d);
        // 99.999 rounds to 100.0 and so becomes the long 100.
        return IsIntegral(r) ? (long)r : r;
    }

    /// <summary>
    /// Round every float under a *percent key, leaving everything else untouched (shared
    /// analysis/detail shaping for field_health and column_profile).
    /// </summary>
    public static JToken? RoundPercents(JToken? t)
    {
        if (t is JObject o)
        {
            // The result is a fresh tree, and the input token is never changed.
            JObject copy = new();
            foreach (JProperty p in o.Properties())
            {
                // The suffix match ignores case, so "FailedRowsPercent" and "failed_rows_percent"
                // both qualify.
                copy[p.Name] = p.Value is JValue jv && jv.Type == JTokenType.Float &&
                               p.Name.EndsWith("percent", StringComparison.OrdinalIgnoreCase) &&
                               Convert.ToDouble(jv.Value, System.Globalization.CultureInfo.InvariantCulture) is { } d &&
                               !double.IsNaN(d) && !double.IsInfinity(d)
                    ? new JValue(Round2(d))
                    : RoundPercents(p.Value);
            }

            return copy;
        }

        if (t is JArray a)
        {
            // Percent keys inside objects nested in arrays are rounded too.
            return new JArray(a.Select(RoundPercents));
        }

        // Scalars are cloned, so no returned token is still attached to the input tree.
        return t?.DeepClone();
    }

    /// <summary>
    /// A finite whole-valued double small enough to be cast to long.
    /// </summary>
    private static bool IsIntegral(double d) =>
        !double.IsNaN(d) && !double.IsInfinity(d) && Math.Floor(d) == d && Math.Abs(d) < 9.2e18;

    /// <summary>
    /// Python-style json.dumps for the provider detail payload (Python number repr);
    /// compact = the separators=(',', ':') form.
    /// </summary>
    public static string PyJson(JToken? t, bool compact)
    {
        StringBuilder sb = new();
        // The non-compact separators ", " and ": " match Python json.dumps defaults.
        Write(sb, t, compact ? "," : ", ", compact ? ":" : ": ");
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, JToken? t, string itemSep, string keySep)
    {
        switch (t)
        {
            case JObject o:
                sb.Append('{');
                bool first = true;
                foreach (JProperty p in o.Properties())
                {
                    if (!first)
                    {
                        sb.Append(itemSep);
                    }

                    first = false;
                    // Property names keep their order from the source object.
                    WriteString(sb, p.Name);
                    sb.Append(keySep);
                    Write(sb, p.Value, itemSep, keySep);
                }

                sb.Append('}');
                break;
            case JArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(itemSep);
                    }

                    Write(sb, a[i], itemSep, keySep);
                }

                sb.Append(']');
                break;
            case JValue v:
                switch (v.Type)
                {
                    // Undefined is written as null, matching IsNull.
                    case JTokenType.Null or JTokenType.Undefined:
                        sb.Append("null");
                        break;
                    case JTokenType.Boolean:
                        sb.Append((bool)v.Value! ? "true" : "false");
                        break;
                    case JTokenType.Integer:
                        sb.Append(Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case JTokenType.Float:
                        sb.Append(PyFloat(Convert.ToDouble(v.Value, System.Globalization.CultureInfo.InvariantCulture)));
                        break;
                    case JTokenType.String:
                        WriteString(sb, (string?)v.Value);
                        break;
                    default:
                        WriteString(sb, v.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                }

                break;
            default:
                // Other tokens serialise as a JSON string of their compact JSON text.
                WriteString(sb, t!.ToString(Formatting.None));
                break;
        }
    }

    /// <summary>Python json float repr (repr(float)): shortest round-trip, 17-digit-free integral form</summary>
    public static string PyFloat(double d)
    {
        if (double.IsNaN(d))
        {
            // These bare tokens follow Python's json.dumps output, which is not strict JSON.
            return "NaN";
        }

        if (double.IsInfinity(d))
        {
            return d > 0 ? "Infinity" : "-Infinity";
        }

        // "R" gives the shortest round-trip digits, which may use E notation, e.g. "1E+16".
        string r = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);   // shortest round-trip
        string first;
        int exp;
        int e = r.IndexOfAny(['E', 'e']);
        if (e >= 0)
        {
            first = r[..e];
            exp = int.Parse(r[(e + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            first = r;
            exp = 0;
        }

        bool neg = first.StartsWith('-');
        if (neg)
        {
            first = first[1..];
        }

        int dot = first.IndexOf('.');
        string intPart = dot >= 0 ? first[..dot] : first;
        string frac = dot >= 0 ? first[(dot + 1)..] : "";
        string digits = (intPart + frac).TrimStart('0');
        // lead counts the leading zeros removed, so 0.001 gives intPart "0", frac "001", lead 3
        // and pointPos -2.
        int lead = (intPart + frac).Length - (intPart + frac).TrimStart('0').Length;
        int pointPos = intPart.Length + exp - lead;   // leading digit at 10^(pointPos-1)
        // Zeros are trimmed only after pointPos is fixed, so they can no longer shift the decimal
        // point.
        digits = digits.TrimEnd('0');
        if (digits.Length == 0)
        {
            return neg ? "-0.0" : "0.0";   // zero (repr keeps the sign)
        }

        string core;
        int eNotation = pointPos - 1;
        // These are Python repr's exponent thresholds, so 1e16 prints as "1e+16" and 0.0001 as
        // "0.0001".
        if (eNotation < -4 || eNotation >= 16)
        {
            // Exponents have at least two digits, e.g. 1e-05, as in Python.
            core = (digits.Length > 1 ? digits[..1] + "." + digits[1..] : digits) + "e" + (eNotation < 0 ? "-" : "+") +
                   Math.Abs(eNotation).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (pointPos <= 0)
        {
            core = "0." + new string('0', -pointPos) + digits;
        }
        else if (pointPos >= digits.Length)
        {
            // Whole values keep ".0", e.g. 100.0, so a float never reads as an integer.
            core = digits + new string('0', pointPos - digits.Length) + ".0";
        }
        else
        {
            core = digits[..pointPos] + "." + digits[pointPos..];
        }

        return neg ? "-" + core : core;
    }

    private static void WriteString(StringBuilder sb, string? s)
    {
        sb.Append('"');
        // s must not be null, and every caller passes a non-null string.
        foreach (char c in s!)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u" + ((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }

    /// <summary>Parse a Soda UTC timestamp string to epoch order/instant; null for unparseable</summary>
    public static DateTimeOffset? ParseTs(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // Fractional digits beyond seven are truncated, since .NET rejects them.
        string normalized = System.Text.RegularExpressions.Regex.Replace(s, @"(\.\d{7})\d+", "$1");
        return DateTimeOffset.TryParse(
            normalized,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out DateTimeOffset dt)
            ? dt
            : null;
    }

    /// <summary>Chronologically latest timestamp among several (null for none)</summary>
    public static string? MaxTs(IEnumerable<string?> values)
    {
        DateTimeOffset? best = null;
        string? bestRaw = null;
        foreach (string? v in values)
        {
            DateTimeOffset? d = ParseTs(v);
            if (d is null)
            {
                continue;
            }

            // The strict comparison keeps the first of equal instants, and the raw text is
            // returned rather than a reformatted one.
            if (best is null || d > best)
            {
                best = d;
                bestRaw = v;
            }
        }

        return bestRaw;
    }

    /// <summary>
    /// A property VALUE for a Soda timestamp: y-m-d h:m in UTC.  Null for unparseable input.
    /// </summary>
    public static string? ChartLabel(string? s)
    {
        DateTimeOffset? d = ParseTs(s);
        // Converting to UTC first gives the same label for the same instant whatever its offset.
        return d is null ? null : d.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>deterministic name bound: over-long names truncate without splitting a surrogate pair</summary>
    public static string? TruncateName(string? name) =>
        name is not null && name.Length > NameMax ? name[..(char.IsHighSurrogate(name[NameMax - 1]) ? NameMax - 1 : NameMax)] : name;

    /// <summary>deterministic key bound: over-long keys keep a prefix plus the MD5 hex digest of the whole key</summary>
    public static string FitKey(string k) =>
        k.Length <= KeyMax ? k :
            k[..KeyHashPrefix] + "|" + Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(k))).ToLowerInvariant();
}
