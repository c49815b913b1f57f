/*
 * Converts parsed Visehub JSON into the plain values that rows carry, mirroring Python's str, repr
 * and json.dumps output. Parse yields a JToken tree with date-like strings kept as strings. Text,
 * Num, RefId, NormDesc, RuleItems, UtcZ and TsKey each coerce a token, and several of them fall
 * back on Str, FloatRepr or Dumps for anything that is not a plain string. Key builders pass each
 * part through Seg, join the parts with Sep and cap the result with FitKey, while CapName cuts
 * display names to NameLimit. The class keeps no state, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// Value- and string-level helpers for one Visehub ingestion run. It
/// reproduces Python's observable value semantics with a dynamic value
/// model: values arrive as <see cref="JToken"/> nodes preserving the raw
/// JSON kind.
/// </summary>
// Exact parity — don't outsmart the reference:
//   Text:      null/None & empty string -> null; collapse-duplicate-spaces
//              is NOT applied. Only None/empty collapse — a present
//              whitespace-only string stays a NON-empty string.
//   Num:       number, or string parseable as a number, else null; no recursion.
//   RefId:     unwrap a dict to its `id` then resolve by rules above.
//   RefName:   a dict -> its 'name' text; otherwise null.
//   TsKey:     instant key from any offset-aware stamp; '' stays "nothing".
//   RuleItems: top-level validation_rules, dropped if None or falsy,
//              coerced to items, mapped to their text.
//   KField:    seg()-guarded so '|' can't corrupt the pipe-joined key.
//   NormDesc:  null/None -> None; strings strip, lists join with "; ".
//   CapName:   pick the first candidate that strips non-empty, then
//              Utf16Prefix to 200 — the fixed fallback chain.
//   Str:       Python str() string form; null -> "None".
//   ChartJson: [{"nameKey","count"}], separators , and : compact.
internal static class VisehubValues
{
    /// <summary>
    /// Seg rewrites any Sep inside a segment, so each Sep in a key from KSite, KSapObject or KField
    /// is a boundary that the builder or FitKey placed there.
    /// </summary>
    public const char Sep = '|';
    public const int KeyLimit = 850;
    /// <summary>
    /// A longer key becomes its first 817 units, then Sep, then 32 MD5 hex digits. That is at most
    /// 817 + 1 + 32 = 850, which equals KeyLimit.
    /// </summary>
    public const int KeyHashThreshold = 817;
    public const int NameLimit = 200;

    /// <summary>
    /// Reads exactly one JSON value. DateParseHandling.None keeps ISO-looking text as String tokens
    /// so that UtcZ and TsKey see the raw text, and non-integer numbers become doubles. Any token
    /// after the value, other than a comment, throws.
    /// </summary>
    public static JToken Parse(string json)
    {
        using var stringReader = new StringReader(json);
        var jsonReader = new JsonTextReader(stringReader)
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
        };
        using (jsonReader)
        {
            var result = JToken.ReadFrom(jsonReader);
            while (jsonReader.Read())
            {
                if (jsonReader.TokenType != JsonToken.Comment)
                {
                    throw new JsonReaderException("extra data after the JSON value");
                }
            }
            return result;
        }
    }

    public static bool IsNone([NotNullWhen(false)] JToken? t)
    {
        return t == null || t.Type is JTokenType.Null or JTokenType.Undefined;
    }

    public static JToken? Get(JToken? obj, string key)
    {
        return obj is JObject o ? o[key] : null;
    }

    public static JObject? AsObject(JToken? t)
    {
        return t as JObject;
    }

    /// <summary>
    /// An empty string maps to null, but a whitespace-only string is kept. Floats go through
    /// FloatRepr, so 1.0 gives "1.0". Booleans, arrays and objects go through Dumps, so true yields
    /// lowercase "true" here, unlike Str.
    /// </summary>
    public static string? Text(this JToken? v)
    {
        if (IsNone(v))
        {
            return null;
        }

        switch (v.Type)
        {
            case JTokenType.String:
                var s = v.Value<string>();
                return s != null && s.Length > 0 ? s : null;
            case JTokenType.Integer:
                return IntegerText(v);
            case JTokenType.Float:
                return FloatRepr(v.Value<double>());
            default:
                return Dumps(v, false);
        }
    }

    /// <summary>
    /// Returns a boxed long or double, or null. Strings are trimmed and tried as a long first, then
    /// as a double. So " 42 " gives 42L, "1e3" gives 1000.0, and "abc" or "  " give null. Booleans,
    /// arrays and objects give null.
    /// </summary>
    public static object? Num(this JToken? v)
    {
        if (IsNone(v))
        {
            return null;
        }

        switch (v.Type)
        {
            case JTokenType.Integer:
                if (v is JValue { Value: long integer })
                {
                    return integer;
                }
                return v.Value<double>();
            case JTokenType.Float:
                return v.Value<double>();
            case JTokenType.String:
                var s = v.Value<string>()!;
                if (s.Trim().Length == 0)
                {
                    return null;
                }
                if (long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l))
                {
                    return l;
                }
                if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    return d;
                }
                return null;
            default:
                return null;
        }
    }

    public static bool NumTruthy(object? n)
    {
        return n switch
        {
            null => false,
            long l => l != 0L,
            double d => d != 0d,
            _ => true,
        };
    }

    /// <summary>
    /// Unlike NumTruthy, null counts as not zero here, so a missing number and a zero stay
    /// distinct.
    /// </summary>
    public static bool NumIsZero(object? n)
    {
        return n switch
        {
            long l => l == 0L,
            double d => d == 0d,
            _ => false,
        };
    }

    /// <summary>
    /// Unwraps one level of {"id": ...} and accepts only whole numbers. A float such as 5.0, a
    /// signed string like "-5" or "+5", or a digit string that overflows long gives null. " 17 "
    /// gives 17.
    /// </summary>
    public static long? RefId(this JToken? v)
    {
        if (v is JObject obj)
        {
            v = obj["id"];
        }
        if (IsNone(v))
        {
            return null;
        }

        switch (v.Type)
        {
            case JTokenType.Integer:
                return v is JValue { Value: long id } ? id : null;
            case JTokenType.String:
                var s = v.Value<string>()!.Trim();
                if (s.Length > 0
                    && s.All(c => c >= '0' && c <= '9')
                    && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns -1 for a non-object row or an id that RefId rejects, so every such row gets the same
    /// key.
    /// </summary>
    public static long IdKey(this JToken? row)
    {
        if (row is not JObject obj)
        {
            return -1L;
        }
        return RefId(obj["id"]) ?? -1L;
    }

    public static string? RefName(JToken? v)
    {
        return v is JObject obj ? Text(obj["name"]) : null;
    }

    /// <summary>
    /// Text that is not an offset-aware timestamp comes back as its Str form, so a naive stamp or a
    /// number is passed through rather than dropped. A parsed stamp is shifted to UTC and printed
    /// with six fractional digits and a Z, so 05:00:00+02:00 becomes 03:00:00.000000Z.
    /// </summary>
    public static string? UtcZ(JToken? v)
    {
        if (IsNone(v) || (v.Type == JTokenType.String && v.Value<string>() == ""))
        {
            return null;
        }

        var s = Str(v);
        if (!TryParseAware(s, out var instant))
        {
            return s;
        }
        return instant.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every naive or unparseable value shares the (false, MinValue) result with a missing one, so
    /// all such values compare equal.
    /// </summary>
    public static (bool, DateTimeOffset) TsKey(JToken? v)
    {
        if (IsNone(v) || (v.Type == JTokenType.String && v.Value<string>() == ""))
        {
            return (false, DateTimeOffset.MinValue);
        }
        if (!TryParseAware(Str(v), out var instant))
        {
            return (false, DateTimeOffset.MinValue);
        }
        return (true, instant);
    }

    /// <summary>
    /// Requires a YYYY-MM-DD prefix, then space, T or t at index 10, then a time part that ends in
    /// Z or z or holds + or - after its first character. Without this check,
    /// DateTimeOffset.TryParse would accept a date-only or zone-less string and assume the local
    /// offset.
    /// </summary>
    private static bool TryParseAware(string s, out DateTimeOffset instant)
    {
        instant = default;
        if (s.Length < 11 || !IsIsoDate(s) || s[10] is not (' ' or 'T' or 't'))
        {
            return false;
        }

        var rest = s.Substring(11);
        if (!(rest.EndsWith('Z') || rest.EndsWith('z') || rest.LastIndexOfAny(new[] { '+', '-' }) > 0))
        {
            return false;
        }
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out instant);
    }

    private static bool IsIsoDate(string s)
    {
        return s.Length >= 10
            && char.IsAsciiDigit(s[0]) && char.IsAsciiDigit(s[1]) && char.IsAsciiDigit(s[2]) && char.IsAsciiDigit(s[3])
            && s[4] == '-'
            && char.IsAsciiDigit(s[5]) && char.IsAsciiDigit(s[6])
            && s[7] == '-'
            && char.IsAsciiDigit(s[8]) && char.IsAsciiDigit(s[9]);
    }

    /// <summary>
    /// Inside a list, None items are skipped, strings are trimmed, other items go through Dumps and
    /// empty results are dropped. So ["a ", null, "", 3] gives "a; 3", and a list that ends up
    /// empty gives null. A non-list number, boolean or object returns its Dumps text.
    /// </summary>
    public static string? NormDesc(this JToken? v)
    {
        if (IsNone(v))
        {
            return null;
        }

        switch (v.Type)
        {
            case JTokenType.String:
                var s = PyStrip(v.Value<string>()!);
                return s.Length > 0 ? s : null;
            case JTokenType.Array:
                var parts = v.Children()
                    .Where(x => !IsNone(x))
                    .Select(x => x.Type == JTokenType.String ? PyStrip(x.Value<string>()!) : Dumps(x, false))
                    .Where(p => p.Length > 0)
                    .ToList();
                return parts.Count > 0 ? string.Join("; ", parts) : null;
            default:
                return Dumps(v, false);
        }
    }

    /// <summary>
    /// A truthy non-list value, such as one string or object, is wrapped as a single item. Item
    /// text is kept untrimmed and is dropped only when it strips to nothing. A null item inside the
    /// list renders as "null" and is kept.
    /// </summary>
    public static List<string> RuleItems(JToken? row)
    {
        var raw = Get(row, "validation_rules");
        JArray items;
        if (IsNone(raw) || IsFalsyContainer(raw))
        {
            items = new JArray();
        }
        else
        {
            items = raw as JArray ?? new JArray { raw };
        }

        var result = new List<string>();
        foreach (var item in items)
        {
            var text = item.Type == JTokenType.String ? item.Value<string>()! : Dumps(item, false);
            if (text.Length > 0 && PyStrip(text).Length > 0)
            {
                result.Add(text);
            }
        }
        return result;
    }

    /// <summary>
    /// Treats an empty list or object, zero, "" and false as falsy. A null token returns false
    /// here, which is why RuleItems tests IsNone first.
    /// </summary>
    private static bool IsFalsyContainer(JToken t)
    {
        switch (t)
        {
            case JArray array:
                return array.Count == 0;
            case JObject obj:
                return obj.Count == 0;
            case JValue value:
                return value.Type switch
                {
                    JTokenType.Integer => value.Value<long>() == 0L,
                    JTokenType.Float => value.Value<double>() == 0d,
                    JTokenType.String => value.Value<string>() == "",
                    JTokenType.Boolean => !value.Value<bool>(),
                    _ => false,
                };
            default:
                return false;
        }
    }

    /// <summary>
    /// Scales the round-trip decimal text instead of the double itself, so binary error cannot move
    /// the rounding. A rate of 0.12345 becomes exactly 12.345 and then 12.35 when rounded away from
    /// zero.
    /// </summary>
    public static double? Percent2(JToken? rate)
    {
        var n = Num(rate);
        if (n == null)
        {
            return null;
        }

        var d = n is long l ? l : (double)n;
        var exact = decimal.Parse(FloatRepr(d), NumberStyles.Float, CultureInfo.InvariantCulture);
        return (double)Math.Round(exact * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Returns the raw percent_valid_records number rather than a Percent2 value. It does so only
    /// when number_total_records is a non-zero number; otherwise, or for a non-object week, it
    /// returns null.
    /// </summary>
    public static object? WeekValidPercent(JToken? week)
    {
        if (week is not JObject obj)
        {
            return null;
        }
        if (!NumTruthy(Num(obj["number_total_records"])))
        {
            return null;
        }
        return Num(obj["percent_valid_records"]);
    }

    /// <summary>
    /// The chosen candidate is returned untrimmed, so "  x" keeps its spaces. If no candidate has
    /// visible text the method throws, so the last candidate a caller passes must never be blank.
    /// </summary>
    public static string CapName(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (candidate != null && PyStrip(candidate).Length > 0)
            {
                return Utf16Prefix(candidate, NameLimit);
            }
        }
        throw new InvalidOperationException("cap_name: every candidate empty; the fallback chain must end in an id");
    }

    /// <summary>
    /// If the cut would fall between a high and a low surrogate, the prefix is one unit shorter. So
    /// a 200-unit limit can return 199 units, and a valid pair is never split. units must be at
    /// least 1 whenever value is longer.
    /// </summary>
    public static string Utf16Prefix(string value, int units)
    {
        if (value.Length <= units)
        {
            return value;
        }

        var cut = units;
        if (char.IsHighSurrogate(value[cut - 1]) && char.IsLowSurrogate(value[cut]))
        {
            cut--;
        }
        return value.Substring(0, cut);
    }

    /// <summary>
    /// The MD5 covers the whole key, so two long keys that share their first 817 units still
    /// differ. A key of exactly 817 units is returned untouched.
    /// </summary>
    public static string FitKey(string key)
    {
        if (key.Length > KeyHashThreshold)
        {
            return $"{Utf16Prefix(key, KeyHashThreshold)}{Sep}{Md5Hex(key)}";
        }
        return key;
    }

    /// <summary>
    /// Null, empty text or text containing Sep gets each Sep replaced by '_', plus "~" and the
    /// first 8 hex digits of the original text's MD5. So "a|b" cannot collide with a literal "a_b",
    /// which passes through unchanged. Null and "" produce the same segment.
    /// </summary>
    public static string Seg(string? value)
    {
        var s = value ?? "";
        if (s.Length != 0 && !s.Contains(Sep))
        {
            return s;
        }
        return s.Replace(Sep, '_') + "~" + Md5Hex(s).Substring(0, 8);
    }

    public static string KSite(string? site)
    {
        return FitKey("site:" + Seg(site));
    }

    public static string KSapObject(string? site, long sapObjectId)
    {
        return FitKey($"sapobj:{Seg(site)}{Sep}{Seg(sapObjectId.ToString(CultureInfo.InvariantCulture))}");
    }

    /// <summary>
    /// An id's digits never contain Sep and are never empty, so Seg leaves them unchanged. Site
    /// "s1" with id 42 gives "fld:s1|42".
    /// </summary>
    public static string KField(string? site, long fieldId)
    {
        return FitKey($"fld:{Seg(site)}{Sep}{Seg(fieldId.ToString(CultureInfo.InvariantCulture))}");
    }

    public static string Md5Hex(string value)
    {
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Unlike Text, an empty string stays empty, None prints as "None", and booleans print as
    /// "True" or "False".
    /// </summary>
    public static string Str(JToken? v)
    {
        if (IsNone(v))
        {
            return "None";
        }

        switch (v.Type)
        {
            case JTokenType.String:
                return v.Value<string>()!;
            case JTokenType.Integer:
                return IntegerText(v);
            case JTokenType.Float:
                return FloatRepr(v.Value<double>());
            case JTokenType.Boolean:
                return v.Value<bool>() ? "True" : "False";
            default:
                return Dumps(v, false);
        }
    }

    /// <summary>
    /// A double goes through FloatRepr, so 3.0 stays "3.0". Convert.ToString turns null into an
    /// empty string.
    /// </summary>
    public static string NumText(this object? n)
    {
        return n switch
        {
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => FloatRepr(d),
            _ => Convert.ToString(n, CultureInfo.InvariantCulture) ?? "",
        };
    }

    private static string IntegerText(JToken v)
    {
        if (v is JValue { Value: { } raw })
        {
            return Convert.ToString(raw, CultureInfo.InvariantCulture)!;
        }
        return v.ToString();
    }

    public static string PyStrip(string s)
    {
        return s.Trim();
    }

    /// <summary>
    /// Non-compact output uses ", " and ": ", as json.dumps does by default. Object keys are
    /// written in ordinal order, so the text does not depend on the order in which properties
    /// arrived.
    /// </summary>
    public static string Dumps(JToken? v, bool compact)
    {
        var sb = new StringBuilder();
        WriteJson(sb, v, compact);
        return sb.ToString();
    }

    private static void WriteJson(StringBuilder sb, JToken? v, bool compact)
    {
        var itemSeparator = compact ? "," : ", ";
        var keySeparator = compact ? ":" : ": ";
        if (IsNone(v))
        {
            sb.Append("null");
            return;
        }

        switch (v.Type)
        {
            case JTokenType.Boolean:
                sb.Append(v.Value<bool>() ? "true" : "false");
                return;
            case JTokenType.Integer:
                sb.Append(IntegerText(v));
                return;
            case JTokenType.Float:
                sb.Append(FloatRepr(v.Value<double>()));
                return;
            case JTokenType.Array:
                sb.Append('[');
                var firstItem = true;
                foreach (var item in (JArray)v)
                {
                    if (!firstItem)
                    {
                        sb.Append(itemSeparator);
                    }
                    firstItem = false;
                    WriteJson(sb, item, compact);
                }
                sb.Append(']');
                return;
            case JTokenType.Object:
                sb.Append('{');
                var firstProperty = true;
                foreach (var property in ((JObject)v).Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!firstProperty)
                    {
                        sb.Append(itemSeparator);
                    }
                    firstProperty = false;
                    WriteString(sb, property.Name);
                    sb.Append(keySeparator);
                    WriteJson(sb, property.Value, compact);
                }
                sb.Append('}');
                return;
            default:
                WriteString(sb, v.Type == JTokenType.String ? v.Value<string>()! : v.ToString());
                return;
        }
    }

    public static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                case '\b':
                    sb.Append("\\b");
                    break;
                case '\f':
                    sb.Append("\\f");
                    break;
                default:
                    if (c < ' ')
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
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

    public static string NumJson(object? n)
    {
        return NumText(n);
    }

    /// <summary>
    /// Rebuilds Python's repr from the round-trip "R" digits. pointPos is where the decimal point
    /// falls relative to the first significant digit, and pointPos - 1 chooses plain text for -4 to
    /// 15 and scientific form otherwise. So 100.0 gives digits "1" with pointPos 3, printed as
    /// "100.0". 0.0001 gives pointPos -3, printed as "0.0001". 1e16 gives pointPos 17, printed as
    /// "1e+16". 1.5e-5 gives "1.5e-05".
    /// </summary>
    public static string FloatRepr(double d)
    {
        if (double.IsNaN(d))
        {
            return "NaN";
        }
        if (double.IsInfinity(d))
        {
            return d > 0d ? "Infinity" : "-Infinity";
        }
        if (d == 0d)
        {
            return double.IsNegative(d) ? "-0.0" : "0.0";
        }

        var roundTrip = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
        string mantissa;
        var exponent = 0;
        var expIndex = roundTrip.IndexOfAny(new[] { 'E', 'e' });
        if (expIndex >= 0)
        {
            mantissa = roundTrip.Substring(0, expIndex);
            exponent = int.Parse(roundTrip.Substring(expIndex + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
        else
        {
            mantissa = roundTrip;
        }

        var dot = mantissa.IndexOf('.');
        var intPart = dot >= 0 ? mantissa.Substring(0, dot) : mantissa;
        var fracPart = dot >= 0 ? mantissa.Substring(dot + 1) : "";
        var allDigits = intPart + fracPart;
        // Leading zeros are counted before trailing zeros are trimmed, because only the leading
        // ones shift the point.
        var digits = allDigits.TrimStart('0');
        var leadingZeros = allDigits.Length - digits.Length;
        var pointPos = intPart.Length + exponent - leadingZeros;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0)
        {
            digits = "0";
        }

        var sciExponent = pointPos - 1;
        var sign = d < 0d ? "-" : "";
        if (sciExponent >= -4 && sciExponent < 16)
        {
            string plain;
            if (pointPos <= 0)
            {
                plain = "0." + new string('0', -pointPos) + digits;
            }
            else if (pointPos >= digits.Length)
            {
                plain = digits + new string('0', pointPos - digits.Length) + ".0";
            }
            else
            {
                plain = digits.Substring(0, pointPos) + "." + digits.Substring(pointPos);
            }
            return sign + plain;
        }

        var scientific = digits.Length <= 1 ? digits : digits[0] + "." + digits.Substring(1);
        return sign + scientific + "e" + (sciExponent < 0 ? "-" : "+")
            + Math.Abs(sciExponent).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Points keep their given order, names are escaped by WriteString and counts are printed by
    /// NumJson. So [("a", 3L), ("b", 2.0)] gives
    /// [{"nameKey":"a","count":3},{"nameKey":"b","count":2.0}], and an empty list gives null rather
    /// than "[]".
    /// </summary>
    public static string? ChartJson(IReadOnlyList<(string, object)> points)
    {
        if (points.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder("[");
        for (var i = 0; i < points.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"nameKey\":");
            WriteString(sb, points[i].Item1);
            sb.Append(",\"count\":").Append(NumJson(points[i].Item2)).Append('}');
        }
        return sb.Append(']').ToString();
    }
}
