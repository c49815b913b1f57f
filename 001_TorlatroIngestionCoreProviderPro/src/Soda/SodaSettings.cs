using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

/// <summary>
/// Soda Scan settings, supplied through the import's optional settings. Every value
/// may also be given inside an "optionalSettings" object. Booleans accept true/false,
/// yes/no or 1/0 (a missing optional setting means false); scanColumns takes all,
/// checked or none.
/// </summary>
public sealed class SodaSettings : ISetting<SodaSettings>
{
    /// <summary>Default history window in days.</summary>
    public const int DefaultHistoryDays = 30;

    /// <summary>All properties unset, resolving to the defaults.</summary>
    public static SodaSettings Default { get; } = new();

    /// <summary>Dataset columns to extract, "all", "checked" or "none"; default "all".</summary>
    public JToken? ScanColumns { get; init; }

    /// <summary>Include migrated datasets; off by default.</summary>
    public JToken? IncludeMigratedDatasets { get; init; }

    /// <summary>Include monitors; off by default.</summary>
    public JToken? IncludeMonitors { get; init; }

    /// <summary>Run-objects flag; off by default.</summary>
    public JToken? RunObjects { get; init; }

    /// <summary>How far back check history is fetched, in days; default 30.</summary>
    public JToken? HistoryDays { get; init; }

    /// <summary>
    /// When true, an empty catalog is allowed; off by default.
    /// </summary>
    public JToken? AllowEmptyCatalog { get; init; }

    /// <summary>
    /// Names of the Soda datasources to extract (comma- or new-line separated, or a JSON
    /// array of names). Blank (the default) extracts every datasource.
    /// </summary>
    public JToken? Datasources { get; init; }

    /// <summary>
    /// A regular expression selecting datasources by name.
    /// </summary>
    public JToken? DatasourcePattern { get; init; }

    /// <summary>An object (or JSON-encoded object) holding settings used when the top-level value is unset.</summary>
    public JToken? OptionalSettings { get; init; }

    /// <summary>Effective scanColumns, defaulting to all.</summary>
    [JsonIgnore]
    public string EffectiveScanColumns
        => Resolve(ScanColumns, nameof(ScanColumns)) is not { } value ? "all"
            : value.Type == JTokenType.Boolean ? ((bool)value ? "all" : "none")
            : (value.Type == JTokenType.String ? ((string)value).Trim().ToLowerInvariant() : null) switch
            {
                "all" or "checked" or "none" => value.Type == JTokenType.Boolean
                    ? ((bool)value ? "all" : "none")
                    : ((string)value!).Trim().ToLowerInvariant(),
                "true" => "all",
                "false" => "none",
                _ => throw new SodaScanException($"scanColumns must be 'all', 'checked' or 'none', got {value.ToString(Formatting.None)}.", null)
            };

    /// <summary>Effective include-migrated-datasets flag.</summary>
    [JsonIgnore]
    public bool EffectiveIncludeMigratedDatasets => Bool(IncludeMigratedDatasets, nameof(IncludeMigratedDatasets));

    /// <summary>Effective include-monitors flag.</summary>
    [JsonIgnore]
    public bool EffectiveIncludeMonitors => Bool(IncludeMonitors, nameof(IncludeMonitors));

    /// <summary>Effective run-objects flag.</summary>
    [JsonIgnore]
    public bool EffectiveRunObjects => Bool(RunObjects, nameof(RunObjects));

    /// <summary>Effective allow-empty-catalog flag (default false).</summary>
    [JsonIgnore]
    public bool EffectiveAllowEmptyCatalog => Bool(AllowEmptyCatalog, nameof(AllowEmptyCatalog));

    /// <summary>
    /// Effective datasource name filter, or null for all datasources. Accepts a
    /// comma- or new-line-separated list of names, a JSON array string of names, or a
    /// JArray. Null and blank entries are dropped, the rest trimmed and de-duplicated.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string>? EffectiveDatasources
    {
        get
        {
            if (Resolve(Datasources, nameof(Datasources)) is not { } value)
            {
                return null;
            }

            var raw = value.ToString(Formatting.None);

            // Only a trimmed string starting with '[' is treated as a JSON array; anything else is
            // split on commas and line breaks.
            if (value.Type == JTokenType.String && ((string)value).Trim() is { Length: > 0 } s && s.StartsWith('['))
            {
                try
                {
                    value = SodaValues.Parse(s);
                }
                catch (JsonException ex)
                {
                    // The message echoes the setting as it was given, not as it was trimmed.
                    throw new SodaScanException($"datasources looks like a JSON array but is not valid JSON: {raw}.", ex);
                }
            }

            // An empty array after parsing means "all datasources", the same as unset.
            if (value is JArray { Count: 0 })
            {
                return null;
            }

            // A mixed array such as ["a", 1] is rejected whole rather than skipping the bad entry.
            IReadOnlyList<string> entries = value switch
            {
                JArray array when array.Any(x => x.Type != JTokenType.String) =>
                    throw new SodaScanException($"datasources must be a list of datasource names (strings), got {raw}.", null),
                JArray array => array.Select(x => ((string)x!).Trim()).ToList(),
                JValue { Type: JTokenType.String } scalar => ((string)scalar!).Split(',', '\n', '\r').Select(x => x.Trim()).ToList(),
                _ => throw new SodaScanException($"datasources must be datasource names separated by commas or new lines, or a JSON array of names, got {raw}.", null)
            };

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // De-duplication ignores case and keeps the first spelling, so "Sales, sales, ,Ops"
            // gives ["Sales", "Ops"].
            var names = entries.Where(n => n.Length > 0 && seen.Add(n)).ToList();

            // Text with only separators, such as ",,", is an error rather than "all datasources".
            return names.Count == 0
                ? throw new SodaScanException($"datasources is set but names no datasource: {raw}.", null)
                : names;
        }
    }

    /// <summary>
    /// Effective datasource name pattern (regex), or null for no pattern filter.
    /// </summary>
    [JsonIgnore]
    public Regex? EffectiveDatasourcePattern
    {
        get
        {
            if (Resolve(DatasourcePattern, nameof(DatasourcePattern)) is not { } value)
            {
                return null;
            }

            if (value.Type != JTokenType.String)
            {
                throw new SodaScanException($"datasourcePattern must be a regular expression (text), got {value.ToString(Formatting.None)}.", null);
            }

            var raw = ((string)value!).Trim();

            try
            {
                // Matching ignores case and culture; invalid syntax surfaces as ArgumentException
                // and is rewrapped below.
                return TenantPattern.Compile(raw, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException ex)
            {
                throw new SodaScanException($"datasourcePattern '{raw}' is not a valid .NET regular expression: {ex.Message}", ex);
            }
        }
    }

    /// <summary>Effective history window in days, defaulting to 30.</summary>
    [JsonIgnore]
    public int EffectiveHistoryDays
    {
        get
        {
            if (Resolve(HistoryDays, nameof(HistoryDays)) is not { } value)
            {
                return DefaultHistoryDays;
            }

            // Integers, floats and numeric strings all go through double, so "30", 30 and 30.0 are
            // accepted alike.
            double? number = value.Type switch
            {
                JTokenType.Integer or JTokenType.Float => value.Value<double>(),
                JTokenType.String when double.TryParse(((string)value!).Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => null
            };

            // The value must be whole and within 1 to 3650; 7.5, 0 and 4000 all throw.
            return number is >= 1 and <= 3650 && (double)number is var d && d == System.Math.Floor(d)
                ? (int)d
                : throw new SodaScanException($"historyDays must be a whole number of days between 1 and 3650, got {value.ToString(Formatting.None)}.", null);
        }
    }

    private bool Bool(JToken? value, string name)
    {
        // A setting missing at both levels is false; a set but unrecognised value throws rather
        // than defaulting.
        if (Resolve(value, name) is not { } resolved)
        {
            return false;
        }

        switch (resolved.Type)
        {
            case JTokenType.Boolean:
                return (bool)resolved;

            case JTokenType.Integer:
                // Any non-zero integer counts as true, so 2 and -1 are both true.
                return resolved.Value<long>() != 0L;

            case JTokenType.String:
                var raw = ((string)resolved!).Trim().ToLowerInvariant();

                if (raw is "true" or "1" or "yes")
                {
                    return true;
                }

                if (raw is "false" or "0" or "no")
                {
                    return false;
                }

                // Other strings, floats and other token types fall through to the error below.
                break;
        }

        // The property name is lower-camel-cased for the message, so IncludeMonitors reads as
        // includeMonitors.
        throw new SodaScanException($"{char.ToLowerInvariant(name[0])}{name[1..]} must be true or false, got {resolved.ToString(Formatting.None)}.", null);
    }

    private JToken? Resolve(JToken? topLevel, string name)
    {
        // A non-blank top-level value always wins over optionalSettings, even when both are set.
        if (!IsUnset(topLevel))
        {
            return topLevel;
        }

        // Names in optionalSettings match ignoring case, and a blank inner value counts as unset
        // as well.
        if (OptionalSettingsObject() is { } inner
            && inner.Property(name, StringComparison.OrdinalIgnoreCase) is { } property
            && !IsUnset(property.Value))
        {
            return property.Value;
        }

        return null;
    }

    // The optional_settings field - an object, or possibly a JSON-encoded string.
    // Malformed JSON stays unusable.
    private JObject? OptionalSettingsObject()
    {
        // The inner object is read again on every call; with a string form, each effective
        // property re-parses it.
        if (OptionalSettings as JObject is { } o)
        {
            return o;
        }

        if (OptionalSettings is JValue { Type: JTokenType.String } v
            && (string)v is { } s && !string.IsNullOrWhiteSpace(s))
        {
            try
            {
                return SodaValues.Parse(s) as JObject;
            }
            catch (JsonException)
            {
                // Malformed or non-object JSON means the inner settings are ignored, not an error.
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Null, undefined, an empty array, a blank string or the text "[]" all fall back to the next
    /// source or the default.
    /// </summary>
    private static bool IsUnset(JToken? t)
        => t == null
           || t.Type is JTokenType.Null or JTokenType.Undefined
           || t is JArray { Count: 0 }
           || (t.Type == JTokenType.String && IsBlankOrEmptyList((string)t!));

    // A serialized empty array counts the same as a blank string.
    private static bool IsBlankOrEmptyList(string s)
        => string.IsNullOrWhiteSpace(s) || s.Trim() == "[]";
}
