using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BelnoNex.Configuration;

// Expands bare ${VAR} tokens inside string-valued configuration. IConfiguration has no
// placeholder syntax, so the Runtime substitutes before binding.
internal static class EnvPlaceholderSubstitutor
{
    /// <summary>
    /// Names must start with a letter or underscore, so "${1X}" and "${A-B}" are left as literal
    /// text and are not reported.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"\$\{([A-Za-z_][A-Za-z0-9_]*)\}",
        RegexOptions.Compiled);

    /// <summary>Replaces each ${VAR} in every string value of the document with the environment
    /// variable's value. An unresolved variable stays as the literal ${VAR} token. Returns one
    /// entry per occurrence, in document order, for the substitution summary.</summary>
    public static IReadOnlyList<EnvSubstitution> Substitute(JObject configuration, Func<string, string?> getEnvironmentVariable)
    {
        var report = new List<EnvSubstitution>();

        // Strings only: numeric, boolean and null values are never rewritten.
        var values = configuration.Descendants()
            .OfType<JValue>()
            .Where(value => value.Type is JTokenType.String)
            .ToList();

        foreach (var value in values)
        {
            var original = (string)value.Value!;
            var path = value.Path;

            // Evaluated once per occurrence: each occurrence of a variable that appears twice
            // substitutes and is reported independently.
            var replaced = Placeholder.Replace(original, match =>
            {
                var variable = match.Groups[1].Value;
                // A variable that is set but empty counts as found and replaces the token with
                // nothing; only null keeps the literal token.
                var raw = getEnvironmentVariable(variable);
                report.Add(new EnvSubstitution(path, variable, raw is not null));
                return raw ?? match.Value;
            });

            // Values with no placeholder, or whose variables were all unset, are left unassigned.
            if (replaced != original)
            {
                value.Value = replaced;
            }
        }

        return report;
    }
}
