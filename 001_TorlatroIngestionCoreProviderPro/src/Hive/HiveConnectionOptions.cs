using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// Connection options for an Apache Hive server, bound from the connection's settings.
/// Absent keys take the defaults below ("binary" transport, "cliservice" HTTP path, no auth).
public sealed class HiveConnectionOptions : ConnectionOptionsBase
{
    private const string OptionalSettingsKey = "OptionalSettings";
    private const string AdditionalSettingsKey = "AdditionalSettings";

    /// <summary>
    /// Keys the connection form itself writes; they are never reported as unbound, though the two
    /// settings boxes among them get their own warning.
    /// </summary>
    private static readonly HashSet<string> FormOnlyKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "description", "connectionType", "OptionalSettings", "AdditionalSettings",
    };

    // Names other stacks use for the TLS switch; the key read here is useSsl.
    private static readonly HashSet<string> TlsLookalikes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ssl", "tls", "https", "useTls", "useHttps", "sslEnabled", "enableSsl", "secure",
    };

    // Knox serves HTTPS on 8443 and HDInsight on 443.
    private static readonly int[] UsualHttpsPorts = { 443, 8443 };

    // The largest number of whole seconds that still fits in a signed 32-bit millisecond count.
    internal const int MaxRequestTimeoutSeconds = 2147483;

    /// Unknown keys land here, so they can be reported instead of silently dropped.
    [JsonExtensionData(ReadData = true, WriteData = false)]
    internal IDictionary<string, JToken>? UnboundKeys { get; set; }

    /// Configuration problems that do not fail the scan: unbound keys, settings boxes the
    /// provider ignores, and plain HTTP on a port that usually serves HTTPS. Empty when
    /// nothing is off.
    internal IReadOnlyList<string> ConfigurationWarnings()
    {
        var warnings = new List<string>();
        AddUnboundKeyWarning(warnings);
        AddIgnoredBoxWarnings(warnings);
        AddPlainHttpOnHttpsPortWarning(warnings);
        return warnings;
    }

    private void AddUnboundKeyWarning(List<string> warnings)
    {
        // Sorted case-insensitively so the warning lists keys in the same order on every run,
        // whatever order the JSON had.
        var unbound = (UnboundKeys?.Keys ?? Enumerable.Empty<string>())
            .Where(k => !FormOnlyKeys.Contains(k))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unbound.Count == 0)
        {
            return;
        }

        // Points to useSsl only when an unknown key looks like a TLS switch from another stack,
        // such as "sslEnabled".
        var maybeTls = unbound.Any(TlsLookalikes.Contains)
            ? " To turn on TLS, use useSsl."
            : "";
        warnings.Add(
            $"Connection key(s) {string.Join(", ", unbound.Select(k => $"'{k}'"))} match no Apache Hive " +
            $"connection option and were ignored.{maybeTls} Valid keys: {string.Join(", ", ValidKeys())}.");
    }

    private void AddIgnoredBoxWarnings(List<string> warnings)
    {
        foreach (var box in new[] { OptionalSettingsKey, AdditionalSettingsKey })
        {
            // The extension data keeps the key's original casing, so the box is looked up
            // case-insensitively rather than by indexer. An empty box or one that is not an object
            // raises no warning.
            var value = UnboundKeys?.FirstOrDefault(kv => kv.Key.Equals(box, StringComparison.OrdinalIgnoreCase)).Value;
            if (value is JObject nested && nested.Count > 0)
            {
                warnings.Add(
                    $"{box} holds {string.Join(", ", nested.Properties().Select(p => $"'{p.Name}'"))}, but the " +
                    $"Apache Hive provider does not read {box}. Set connection options directly.");
            }
        }
    }

    private void AddPlainHttpOnHttpsPortWarning(List<string> warnings)
    {
        // Trimmed and compared case-insensitively, so " HTTP " counts as http.
        if (string.Equals(TransportMode?.Trim(), "http", StringComparison.OrdinalIgnoreCase) &&
            !UseSsl && UsualHttpsPorts.Contains(Port))
        {
            warnings.Add($"TransportMode is http and UseSsl is off, but port {Port} usually serves HTTPS (Knox, " +
                         "HDInsight). If the scan fails with \"closed the connection without an HTTP answer\", " +
                         "set UseSsl (DIR config key `useSsl`) to true.");
        }
    }

    /// <summary>
    /// Reports keys in camelCase, the form used in connection settings, built from this class's own
    /// public instance properties. Adding a property therefore adds it to the list of valid keys.
    /// </summary>
    private static IEnumerable<string> ValidKeys() =>
        typeof(HiveConnectionOptions)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Select(p => char.ToLowerInvariant(p.Name[0]) + p.Name[1..]);

    public string Host { get; init; } = null!;

    public int Port { get; init; } = 10000;

    /// The Thrift transport: "binary" or "http".
    public string TransportMode { get; init; } = "binary";

    public string HttpPath { get; init; } = "cliservice";

    /// "none", or an authentication mechanism against a secured deployment.
    public string AuthMechanism { get; init; } = "none";

    public string? Username { get; init; }

    [SensitiveInfo]
    public string? Password { get; init; }

    public bool UseSsl { get; init; } = false;

    public string? ServicePrincipal { get; init; }

    public string? ClusterName { get; init; }

    /// How long a call waits to be answered. Unset keeps the platform's default.
    public int? RequestTimeoutSeconds { get; init; }

    /// RequestTimeoutSeconds when positive, capped at MaxRequestTimeoutSeconds; otherwise
    /// absent so the default stands.
    internal TimeSpan? EffectiveRequestTimeout =>
        RequestTimeoutSeconds is > 0 and var seconds
            ? TimeSpan.FromSeconds(Math.Min(seconds, MaxRequestTimeoutSeconds))
            : null;
}
