using System.Reflection;
using Torlatro.Ingestion.Shared.Serialization;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// The non-secret settings of the Apache Hive scan. The connection parameters (host, port, authentication,
/// kerberos and ssl settings) live in a separate type — <see cref="HiveConnectionOptions" />. Unset values
/// fall back to their defaults through the <c>Effective*</c> properties.
/// </summary>
public sealed class HiveSettings
{
    /// <summary>
    /// Used when MaxPartitionsPerTable is unset, zero or negative.
    /// </summary>
    public const int DefaultMaxPartitionsPerTable = 1000;
    /// <summary>
    /// Used when MaxParallelism is unset; an explicit value below 1 is raised to 1 instead.
    /// </summary>
    public const int DefaultMaxParallelism = 4;

    /// <summary>
    /// These blocks are read only to warn that they are ignored; their keys also appear in
    /// PlatformKeys, so they never show up as unbound keys.
    /// </summary>
    private const string OptionalSettingsKey = "OptionalSettings";
    private const string AdditionalSettingsKey = "AdditionalSettings";

    /// <summary>
    /// A shared all-defaults instance; every Effective* property on it returns its default.
    /// </summary>
    public static readonly HiveSettings Default = new();

    /// <summary>The database names skipped when system databases are skipped.</summary>
    public static readonly IReadOnlySet<string> SystemDatabases =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sys", "information_schema" };

    /// <summary>Keys the platform itself sets; they are never reported as unbound.</summary>
    private static readonly HashSet<string> PlatformKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "description", "spaceId", "workflowId", "schedule", "runtimeType", "lineageParsingEnabled",
        "aiGenerationEnabled", "OptionalSettings", "AdditionalSettings", "batchSize", "ingestionFormat",
        "convertBooleanToNumeric", "createChangeLogs", "createVersions"
    };

    /// <summary>The names of the bindable settings: every public instance property not marked <see cref="JsonIgnoreAttribute"/>.</summary>
    internal static IReadOnlyList<string> KnownKeys { get; } = typeof(HiveSettings)
        .GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
        .Select(p => p.Name)
        .ToList();

    /// <summary>
    /// The databases to include as a comma separated list of full database names; empty means every database
    /// the connect account can see.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> Databases { get; init; } = [];

    /// <summary>
    /// Tenant regex: include only databases whose name MATCHES this pattern. Null/empty = all databases survive.
    /// </summary>
    [TenantPattern(TenantPatternKind.Regex)]
    public string? DatabaseFilterRegexp { get; init; }

    /// <summary>
    /// Tenant regex: exclude databases whose name MATCHES this pattern.
    /// </summary>
    [TenantPattern(TenantPatternKind.Regex)]
    public string? DatabaseExcludeRegexp { get; init; }

    /// <summary>Tenant regex: include only tables whose name MATCHES this pattern.</summary>
    [TenantPattern(TenantPatternKind.Regex)]
    public string? TableFilterRegexp { get; init; }

    /// <summary>
    /// Tenant regex: exclude tables whose name MATCHES this pattern.
    /// </summary>
    [TenantPattern(TenantPatternKind.Regex)]
    public string? TableExcludeRegexp { get; init; }

    /// <summary>
    /// Read the partition key columns and load the values they take in the metastore (default false).
    /// </summary>
    public bool? LoadPartitions { get; init; }

    /// <summary>Stop loading partition values for a table once it has more than this many partitions (≥ 1; default 1000).</summary>
    public int? MaxPartitionsPerTable { get; init; }

    /// <summary>Extract UDFs; defaults to true.</summary>
    public bool? LoadFunctions { get; init; }

    /// <summary>Read lineage after the scan; defaults to true.</summary>

    public bool? LoadLineage { get; init; }

    /// <summary>The number of parallel workers (at least 1; default 4).</summary>
    public int? MaxParallelism { get; init; }

    /// <summary>Skip the system databases; defaults to true.</summary>
    public bool? SkipSystemDatabases { get; init; }

    /// <summary>The configured database names, trimmed, blanks dropped and duplicates removed (case-insensitively).</summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveDatabases =>
        (Databases ?? Array.Empty<string>())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Defaults to false when unset.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveLoadPartitions => LoadPartitions.GetValueOrDefault();

    /// <summary>
    /// A non-positive value falls back to the default rather than being rejected: 0 or -5 give
    /// 1000, and 250 gives 250.
    /// </summary>
    [JsonIgnore]
    public int EffectiveMaxPartitionsPerTable =>
        MaxPartitionsPerTable is { } maxPartitions && maxPartitions > 0 ? maxPartitions : DefaultMaxPartitionsPerTable;

    /// <summary>
    /// Defaults to true when unset.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveLoadFunctions => LoadFunctions.GetValueOrDefault(true);

    /// <summary>
    /// Defaults to true when unset.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveLoadLineage => LoadLineage.GetValueOrDefault(true);

    /// <summary>
    /// An unset value gives 4; 0 or -3 are clamped to 1.
    /// </summary>
    [JsonIgnore]
    public int EffectiveMaxParallelism => Math.Max(1, MaxParallelism.GetValueOrDefault(DefaultMaxParallelism));

    /// <summary>
    /// Defaults to true when unset.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveSkipSystemDatabases => SkipSystemDatabases.GetValueOrDefault(true);

    /// <summary>
    /// The settings keys this type does NOT declare, captured by Newtonsoft's extension-data bucket;
    /// <see cref="ConfigurationWarnings"/> reports them.
    /// </summary>
    [JsonExtensionData(ReadData = true, WriteData = false)]
    internal IDictionary<string, JToken>? UnboundKeys { get; set; }

    /// <summary>
    /// The configuration warnings of this scan:
    /// <list type="bullet">
    /// <item><description>A settings key that binds to no property — with edit-distance suggestions and the
    /// valid list. Keys mentioning <c>schema</c> get the Hive translation, since Hive has no schemas: SCHEMA
    /// is DATABASE.</description></item>
    /// <item><description>Settings parked in the <c>OptionalSettings</c> / <c>AdditionalSettings</c> blocks,
    /// which this provider does not read. The platform's own keys are excluded from key
    /// warnings.</description></item></list></summary>
    ///
    /// <returns>The warnings, in discovery order; empty when the configuration is clean.</returns>
    internal IReadOnlyList<string> ConfigurationWarnings()
    {
        // Unbound keys are reported first, then the OptionalSettings and AdditionalSettings
        // blocks.
        List<string> warnings = [];

        // Sorted case-insensitively so the warning text is stable whatever order the keys arrived
        // in.
        var unbound = (UnboundKeys?.Keys ?? Enumerable.Empty<string>())
            .Where(k => !PlatformKeys.Contains(k))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (unbound.Count > 0)
        {
            // All unbound keys go into a single warning, and the list of valid keys is appended so
            // the user can pick the right one.
            warnings.Add("Setting key(s) " + string.Join(", ", unbound.Select(DescribeUnbound))
                + " match no Apache Hive data-source setting and were ignored, so the scan runs as if they were not there. Valid keys: "
                + string.Join(", ", KnownKeys) + ".");
        }

        foreach (var box in new[] { OptionalSettingsKey, AdditionalSettingsKey })
        {
            // The block is matched by name case-insensitively; the first matching key wins.
            var value = UnboundKeys?.FirstOrDefault(kv => kv.Key.Equals(box, StringComparison.OrdinalIgnoreCase)).Value;

            // Only a non-empty JSON object is reported; a scalar, an array or an empty object
            // produces no warning.
            if (value is JObject block && block.Count > 0)
            {
                warnings.Add($"Setting {box} holds {string.Join(", ", block.Properties().Select(p => "'" + p.Name + "'"))}, but the "
                    + $"Apache Hive provider does not read {box}. Set the settings directly.");
            }
        }

        return warnings;
    }

    /// <summary>Describes an unbound key, with a hint when one applies.</summary>
    private static string DescribeUnbound(string key)
    {
        // The schema hint takes precedence over the edit-distance suggestion, so "SchemaFilter"
        // never gets a "did you mean" suggestion.
        if (key.Contains("schema", StringComparison.OrdinalIgnoreCase))
        {
            return $"'{key}' (Hive has no schemas: SCHEMA is DATABASE, so use DatabaseFilterRegexp / DatabaseExcludeRegexp)";
        }

        var closest = ClosestKnownKey(key);

        return closest is null ? $"'{key}'" : $"'{key}' (did you mean '{closest}'?)";
    }

    /// <summary>
    /// The known key closest to <paramref name="key"/>: the nearest by edit distance when it is at most 3,
    /// otherwise (for keys of 5 or more characters) the first known key containing it; null when none fits.
    /// </summary>
    internal static string? ClosestKnownKey(string key)
    {
        // The key is compared in lower case so that case differences add nothing to the distance.
        var typed = key.Trim().ToLowerInvariant();

        if (typed.Length == 0)
        {
            return null;
        }

        // On equal distances the ordinal-smallest key wins, which makes the suggestion
        // deterministic. First() assumes KnownKeys is non-empty.
        var best = KnownKeys
            .Select(k => (Key: k, Distance: EditDistance(typed, k.ToLowerInvariant())))
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .First();

        // Up to three edits still counts as a typo, for example "MaxParalelism" is one edit from
        // "MaxParallelism".
        if (best.Distance <= 3)
        {
            return best.Key;
        }

        // Short fragments skip the substring match, because something like "load" would match
        // several keys.
        if (typed.Length < 5)
        {
            return null;
        }

        // A fragment such as "partitions" (at least five characters) returns the first declared
        // key containing it, here "LoadPartitions".
        return KnownKeys.FirstOrDefault(k => k.Contains(typed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The Levenshtein distance between two strings.</summary>
    private static int EditDistance(string a, string b)
    {
        // Two rolling rows keep memory at O(|b|) instead of a full matrix.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++)
        {
            // Row 0: turning an empty prefix of a into b[..j] takes j insertions.
            previous[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;

            for (int j = 1; j <= b.Length; j++)
            {
                // Costs nothing when the characters match and one edit otherwise; the next line
                // compares it with a deletion and an insertion.
                int substitution = previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                current[j] = Math.Min(substitution, Math.Min(previous[j] + 1, current[j - 1] + 1));
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last row computed, so its last cell is the
        // distance, for example 3 for "kitten" and "sitting".
        return previous[b.Length];
    }
}
