using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// The BigQuery <c>Region</c> setting: a single location, a list of locations, or <c>auto</c>.
/// </summary>
internal sealed class GoogleBigQueryRegionSetting
{
    // - Every spelling that selects the auto-scan.
    internal const string AutoValue = "auto";
    /// <summary>
    /// Stripped by Normalize and added back by Qualifier.
    /// </summary>
    private const string QualifierPrefix = "region-";
    private static readonly char[] Separators = { ',', ';' };

    // - The multi-region locations.
    private static readonly HashSet<string> MultiRegions = new(StringComparer.Ordinal) { "us", "eu" };

    private GoogleBigQueryRegionSetting(GoogleBigQueryRegionMode mode, IReadOnlyList<string> locations)
    {
        Mode = mode;
        Locations = locations;
    }

    public GoogleBigQueryRegionMode Mode { get; }

    /// <summary>The declared locations in connection order, lower-case and deduplicated; empty for <see cref="GoogleBigQueryRegionMode.Auto"/>.</summary>
    public IReadOnlyList<string> Locations { get; }

    /// <summary>
    /// Parses the raw setting. A value without separators is a single location or <c>auto</c>; a list names every
    /// location. A list mixing <c>auto</c> in with locations is refused.
    /// </summary>
    public static GoogleBigQueryRegionSetting Parse(string? value)
    {
        var text = value ?? string.Empty;
        // Without a separator the value is auto or one validated location; an empty value
        // becomes Single with no locations.
        if (text.IndexOfAny(Separators) < 0)
        {
            var single = text.Trim();
            if (single.Equals(AutoValue, StringComparison.OrdinalIgnoreCase))
            {
                return new GoogleBigQueryRegionSetting(GoogleBigQueryRegionMode.Auto, Array.Empty<string>());
            }

            if (single.Length == 0)
            {
                return new GoogleBigQueryRegionSetting(GoogleBigQueryRegionMode.Single, Array.Empty<string>());
            }

            var location = Normalize(single);
            if (location is null)
            {
                throw new ArgumentException($"Google BigQuery: 'Region' is '{text}', and [{single}] is not a BigQuery location. Set one location (e.g. 'europe-west3'), several separated by ',' or ';' (e.g. 'europe-west3, EU'), or 'auto'.");
            }

            return new GoogleBigQueryRegionSetting(GoogleBigQueryRegionMode.Single, new[] { location });
        }

        // Empty entries are dropped, so "eu,,us;" lists two locations and ",;" lists none.
        var entries = text.Split(Separators).Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        // Checked before validation, so "auto, us" gets the combining message rather than an
        // unknown-location one.
        if (entries.Any(e => e.Equals(AutoValue, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"Google BigQuery: 'Region' is '{text}'. 'auto' scans every location and cannot be combined with other locations: set either 'auto' alone or a list such as 'europe-west3, EU'.");
        }

        var unknown = entries.Where(e => Normalize(e) is null).ToList();
        // A separator-only value such as "," reaches here with no entries and is refused.
        if (entries.Count == 0 || unknown.Count > 0)
        {
            var describe = unknown.Count > 0 ? $", and [{string.Join(", ", unknown)}] is not a BigQuery location" : ", which names no location";
            throw new ArgumentException($"Google BigQuery: 'Region' is '{text}'{describe}. Set one location (e.g. 'europe-west3'), several separated by ',' or ';' (e.g. 'europe-west3, EU'), or 'auto'.");
        }

        // - Ordinal dedupe after normalization.
        return new GoogleBigQueryRegionSetting(GoogleBigQueryRegionMode.List, entries.Select(e => Normalize(e)!).Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Lower-case form of one location, without a <c>region-</c> qualifier; null when it is not a location id.
    /// </summary>
    public static string? Normalize(string location)
    {
        // Null is treated as empty and so normalizes to null.
        var text = (location ?? string.Empty).Trim().ToLowerInvariant();
        if (text.StartsWith(QualifierPrefix, StringComparison.Ordinal))
        {
            // "Region-EU" becomes "eu"; only one prefix is removed.
            text = text.Substring(QualifierPrefix.Length);
        }

        return IsLocationId(text) ? text : null;
    }

    private static bool IsLocationId(string text)
    {
        // Accepts lower-case letters, digits and single inner hyphens: "europe-west3" passes,
        // "-eu", "eu-" and "a--b" fail.
        return text.Length > 0 && text[0] != '-' && text[^1] != '-' && !text.Contains("--", StringComparison.Ordinal) && text.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
    }

    /// <summary>The <c>region-</c> qualifier naming a normalized location.</summary>
    public static string Qualifier(string normalizedLocation) => QualifierPrefix + normalizedLocation;

    /// <returns>True for the <c>us</c> and <c>eu</c> multi-region locations.</returns>
    public static bool IsMultiRegion(string normalizedLocation) => MultiRegions.Contains(normalizedLocation);

    /// <returns>The Data Lineage search location for one normalized BigQuery location.</returns>
    public static string LineageLocation(string normalizedLocation) => normalizedLocation;
}
