using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// Per-job settings for a Milvus sweep, resolved by one rule: an explicitly set top-level value
/// wins; otherwise the <c>OptionalSettings</c> object holds the key.
/// </summary>
public sealed class MilvusSettings : ISetting<MilvusSettings>
{
    /// <summary>The databases to sweep; the connection test checks that each is visible.</summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> Databases { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Raw token so booleans, numbers and strings all reach the parser in
    /// EffectiveSkipPartitionStats.
    /// </summary>
    public JToken? SkipPartitionStats { get; init; }

    /// <summary>Optional settings as a JSON object, or a JSON string holding one.</summary>
    public JToken? OptionalSettings { get; init; }

    /// <summary>
    /// The configured names split on line breaks, trimmed, empties dropped; ordinal distinct,
    /// because Milvus names are case-sensitive.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveDatabases =>
        (Databases ?? Array.Empty<string>())
        .Where(v => v is not null)
        .SelectMany(v => v.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .Where(v => v.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Unset means false. JSON booleans, JSON integers (non-zero is true) and the strings
    /// true/false, 1/0 and yes/no are accepted; any other value fails the run.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveSkipPartitionStats
    {
        get
        {
            var token = Resolve(SkipPartitionStats, "SkipPartitionStats");
            // A token type other than Boolean, Integer or String drops to the throw below, just as
            // an unknown string does.
            switch (token?.Type)
            {
                case null: return false;
                case JTokenType.Boolean: return (bool)token!;
                case JTokenType.Integer: return token!.Value<long>() != 0;
                case JTokenType.String:
                    // Matching is case-insensitive after trimming, so " Yes " counts as true.
                    var text = ((string)token!).Trim().ToLowerInvariant();
                    if (text is "true" or "1" or "yes") return true;
                    if (text is "false" or "0" or "no") return false;
                    break;
            }
            throw new MilvusScanException(
                $"skipPartitionStats must be true or false, got {token!.ToString(Formatting.None)}.");
        }
    }

    /// <summary>
    /// The top-level value when set; else the key of the Optional Settings object (or of the JSON
    /// object in its string). JSON <c>null</c>, undefined and whitespace count as unset. Key lookup
    /// is case-insensitive.
    /// </summary>
    private JToken? Resolve(JToken? topLevel, string name)
    {
        if (!IsUnset(topLevel)) return topLevel;

        // A string that does not parse as a JSON object is treated as if no optional settings were
        // given.
        var json = OptionalSettings switch
        {
            JObject o => o,
            JValue { Type: JTokenType.String } s when !string.IsNullOrWhiteSpace((string?)s) => TryParseObject((string?)s),
            _ => null,
        };

        var property = json?.Property(name, StringComparison.OrdinalIgnoreCase);
        // An optional-settings value that is null or whitespace also counts as unset, so the
        // result defaults to false.
        return IsUnset(property?.Value) ? null : property!.Value;
    }

    private static JObject? TryParseObject(string? text)
    {
        try { return JToken.Parse(text!) as JObject; }
        catch (JsonException) { return null; }
    }

    private static bool IsUnset(JToken? t) =>
        t is null || t.Type is JTokenType.Null or JTokenType.Undefined
        || t.Type == JTokenType.String && string.IsNullOrWhiteSpace((string?)t);

    public static MilvusSettings Default { get; } = new();
}
