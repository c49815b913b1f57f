using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Conversions shared by the Hive extraction (<see cref="HiveProcessor" />): the HiveQL string escapes, the
/// UTC normalization of metastore timestamps, the secret redaction of logged parameters and the recognition
/// of authorization failures.
/// </summary>
public static class HiveText
{
    /// <summary>
    /// Matched anywhere in the key, so "db.password.hash" and "my_token" are redacted; "\.key$"
    /// catches keys that end in ".key".
    /// </summary>
    private static readonly Regex SensitiveParamRe = new(
        "(password|passwd|secret|credential|private[._-]?key|access[._-]?key|token|\\.key$|keytab)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matched case-insensitively as substrings of the error message.
    /// </summary>
    private static readonly string[] AuthorizationMarkers =
    [
        "HiveAccessControlException", "AuthorizationException", "Authorization failed",
        "Permission denied", "No valid privileges", "does not have following privileges"
    ];

    /// <summary>
    /// Two formats cover single-digit days written with and without padding.
    /// </summary>
    private static readonly string[] JavaDateFormats = ["ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy"];

    public const string Redacted = "***REDACTED***";

    /// <summary>
    /// The result of normalizing a metastore timestamp to UTC. A zone abbreviation that cannot be resolved
    /// cannot be converted correctly, so the raw zone is carried along instead of guessing an offset.
    /// </summary>
    /// <param name="Iso">The timestamp normalized to UTC, <c>yyyy-MM-ddTHH:mm:ss</c>; null when it could not be converted.</param>
    /// <param name="UnresolvedZone">The zone abbreviation carried along when it could not be resolved; null when resolved.</param>
    /// <param name="Unparseable">True when the text is neither a Java date render nor a recognizable date or epoch.</param>
    public readonly record struct HiveTimestamp(string? Iso, string? UnresolvedZone, bool Unparseable);

    /// <summary>
    /// Unescapes a HiveQL string literal with an explicit mapping of the escape sequences. Unrecognized
    /// sequences survive unchanged, and a string without any backslash passes through.
    /// </summary>
    /// <param name="value">The raw HiveQL string literal content, or null.</param>
    /// <returns>The unescaped content, or <c>null</c> when <paramref name="value"/> is null.</returns>
    public static string? UnescapeHive(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // Fast path: text without a backslash is returned as the same instance, with no copy.
        if (value.IndexOf('\\') < 0)
        {
            return value;
        }

        StringBuilder builder = new(value.Length);

        for (int i = 0; i < value.Length; i++)
        {
            // A trailing lone backslash has no following character and is kept literally.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                char mapped = value[i + 1] switch
                {
                    't' => '\t',
                    'n' => '\n',
                    'r' => '\r',
                    'b' => '\b',
                    'f' => '\f',
                    '"' => '"',
                    '\'' => '\'',
                    '\\' => '\\',
                    _ => '\0'
                };

                // '\0' marks an unknown escape; the backslash is then kept and the next character
                // is appended on the following pass, so "\x" stays "\x".
                if (mapped != '\0')
                {
                    builder.Append(mapped);
                    // Skips the escaped character, which has already been consumed.
                    i++;
                    continue;
                }
            }

            builder.Append(value[i]);
        }

        return builder.ToString();
    }

    /// <summary>Redacts the value of a parameter whose key looks sensitive.</summary>

    public static string? RedactParam(string? key, string? value) =>
        string.IsNullOrEmpty(value) || !SensitiveParamRe.IsMatch(key ?? string.Empty) ? value : Redacted;

#region Timestamp normalization

    /// <summary>Normalizes a metastore timestamp to UTC.</summary>

    public static HiveTimestamp ParseTimestamp(string? hiveTimestamp, TimeZoneInfo? serverZone)
    {
        // Blank input and "UNKNOWN" both mean no value: the result is null but not flagged as
        // unparseable.
        if (string.IsNullOrWhiteSpace(hiveTimestamp))
        {
            return new HiveTimestamp(null, null, false);
        }

        var raw = hiveTimestamp.Trim();

        if (raw.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            return new HiveTimestamp(null, null, false);
        }

        // A Java date render: "Tue Mar 10 14:23:45 PST 2024" — six tokens with the zone abbreviation
        // second from the end.
        if (TryParseJavaDate(raw, out var wallTime, out var zone))
        {
            // The offset is subtracted from the wall time: 14:23:45 at -08:00 gives 22:23:45 UTC.
            var offset = HiveTimeZones.ResolveOffset(zone, wallTime, serverZone);

            // An abbreviation that cannot be resolved is returned without an ISO value, instead of
            // guessing an offset.
            return offset is null
                ? new HiveTimestamp(null, zone, false)
                : new HiveTimestamp(FormatIso(wallTime - offset.Value), null, false);
        }

        // Any other date text: a zone-less literal taken as UTC.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            // Tried before epoch parsing, so an all-digit text goes to the epoch branch only if
            // DateTime.TryParse rejects it.
            return new HiveTimestamp(FormatIso(parsed), null, false);
        }

        // Epoch seconds.
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epochSeconds))
        {
            try
            {
                // For example 1700000000 gives 2023-11-14T22:13:20.
                return new HiveTimestamp(FormatIso(DateTimeOffset.FromUnixTimeSeconds(epochSeconds).UtcDateTime), null, false);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Values outside the DateTimeOffset range are reported as unparseable instead of
                // throwing.
                return new HiveTimestamp(null, null, true);
            }
        }

        return new HiveTimestamp(null, null, true);
    }

    /// <inheritdoc cref="ParseTimestamp(string?, TimeZoneInfo?)"/>
    public static string? ToIso(string? hiveTimestamp) => ParseTimestamp(hiveTimestamp, null).Iso;

    /// <summary>Renders a normalized timestamp as <c>yyyy-MM-ddTHH:mm:ss</c> — no fractional seconds.</summary>
    private static string FormatIso(DateTime value) => value.ToString("s", CultureInfo.InvariantCulture);

    /// <summary>Parses a Java date render into its wall time and zone abbreviation; false when the text is not one.</summary>
    private static bool TryParseJavaDate(string s, out DateTime wallTime, out string zone)
    {
        wallTime = default;
        zone = string.Empty;

        var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Exactly six tokens are required: day name, month, day, time, zone, year.
        if (tokens.Length != 6)
        {
            return false;
        }

        // The zone token is dropped before parsing, because the abbreviation is resolved
        // separately from the wall time.
        if (!DateTime.TryParseExact($"{tokens[0]} {tokens[1]} {tokens[2]} {tokens[3]} {tokens[5]}",
                JavaDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out wallTime))
        {
            return false;
        }

        zone = tokens[4];
        return true;
    }

#endregion

#region Misc

    /// <summary>Renders a boolean in the "true"/"false" form the JSON metadata file uses, null when unknown.</summary>

    public static string? YesNo(bool? value) => value is null ? null : value.Value ? "true" : "false";

    /// <summary>Reads a Yes/No (or true/false) text column into "true"/"false"; anything else is null.</summary>

    public static string? YesNoFrom(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Is(raw, "true") || Is(raw, "yes") ? "true" : Is(raw, "false") || Is(raw, "no") ? "false" : null;

    /// <summary>Case insensitive equality against an expected constant.</summary>

    public static bool Is(string? value, string expected) => value is not null && value.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>A non negative integer counter, null when it is not one.</summary>
    public static long? SafeInt(string? value) =>
        string.IsNullOrWhiteSpace(value) || !long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0
            ? null
            : parsed;

    /// <summary>Null for blank values, the string itself otherwise.</summary>

    public static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// True when a database error message is the metastore or Ranger rejecting access.
    /// </summary>

    public static bool IsAuthorizationDenied(string? message) =>
        message is not null && AuthorizationMarkers.Any(m => message.Contains(m, StringComparison.OrdinalIgnoreCase));

#endregion
}
