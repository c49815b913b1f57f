using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Shared.Logging
{
    /// <summary>
    /// Last-resort scrub of a message against a set of known secret values: each value and its distinctive
    /// fragments are masked case-insensitively wherever they appear in the message, and a quoted span that is
    /// part of a known value is masked as well.
    /// </summary>
    public static partial class SecretTextMasker
    {
        private const int MinCandidatePieceLength = 4;
        private const string EncryptedFieldsKey = "encryptedFields";

        private static readonly char[] FragmentSeparators = [';', '{', '}', '"', '\'', '='];
        private static readonly char[] WrapperChars = ['{', '}', '"', '\''];
        private static readonly char[] SpanPadding = ['{', '}', ' ', '\t', '\r', '\n'];

        // Connection-string key aliases whose value is treated as secret in addition to the secret names.
        private static readonly string[] ConnectionStringSecretKeys = ["pw", "pass", "passwd"];

        public static string Mask(string message, IEnumerable<string> knownSecrets = null)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message ?? string.Empty;
            }

            if (knownSecrets is null)
            {
                return message;
            }

            // Blank values are skipped and the rest trimmed; with none left the message is
            // returned unchanged.
            var candidates = knownSecrets
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();
            if (candidates.Count == 0)
            {
                return message;
            }

            var result = message;

            // Full values and their fragments first, longest first so a long value isn't clipped to a
            // shorter piece that also names part of it.
            foreach (var piece in candidates.SelectMany(Pieces).Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderByDescending(p => p.Length))
            {
                // Each replacement runs on the previous result, so the longest-first order decides
                // which piece masks an overlapping span.
                result = result.Replace(piece, SecretNames.Mask, StringComparison.OrdinalIgnoreCase);
            }

            // Then mask quoted spans that are part of a known secret value, keeping the quotes and
            // the surrounding text.
            return MaskQuotedFragments(result, candidates);
        }

        /// <summary>
        /// The secret values of a stored definition document: the string values under secret-named
        /// properties (per <see cref="SecretNames"/>) or properties listed in an <c>encryptedFields</c> array,
        /// at any depth, plus the values of secret key/value pairs found inside any string value. A
        /// connection-string property whose value holds key/value pairs contributes only its secret pairs.
        /// Unparseable JSON yields an empty collection.
        /// </summary>
        public static IReadOnlyCollection<string> SecretsIn(string definitionJson)
        {
            var secrets = new List<string>();
            if (string.IsNullOrWhiteSpace(definitionJson))
            {
                return secrets;
            }

            try
            {
                // Only JsonException yields an empty result; any other exception propagates.
                Collect(JsonNode.Parse(definitionJson), null, secrets);
            }
            catch (JsonException)
            {
                return [];
            }

            return secrets;
        }

        /// <summary>
        /// The values of secret key/value pairs (<c>name=value</c> or <c>"name": value</c>) found in free text,
        /// where the key is secret-named or a connection-string secret alias.
        /// </summary>
        public static IReadOnlyCollection<string> SecretsInText(string text)
        {
            var secrets = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return secrets;
            }

            AddSecretPairs(text, secrets);
            return secrets;
        }

        private static bool IsPairSecret(string key)
        {
            return SecretNames.IsSecret(key)
                   || ConnectionStringSecretKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
        }

        private static void AddSecretPairs(string text, List<string> secrets)
        {
            foreach (Match match in KeyValuePair().Matches(text))
            {
                if (IsPairSecret(match.Groups["key"].Value))
                {
                    secrets.Add(match.Groups["value"].Value);
                }
            }
        }

        private static void Collect(JsonNode node, string secretKey, List<string> secrets)
        {
            switch (node)
            {
                case JsonObject obj:
                var encrypted = EncryptedKeys(obj);
                foreach (var (key, child) in obj)
                {
                    // A secret key is inherited by all descendants, so every string under it is
                    // collected unless a deeper secret name replaces it.
                    Collect(child, SecretNames.IsSecret(key) || encrypted.Contains(key) ? key : secretKey, secrets);
                }

                break;
                case JsonArray arr:
                foreach (var child in arr)
                {
                    Collect(child, secretKey, secrets);
                }

                break;
                case JsonValue value when value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text):
                AddSecretPairs(text, secrets);
                if (secretKey is not null && Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.UserInfo.Contains(':'))
                {
                    secrets.Add(uri.UserInfo[(uri.UserInfo.IndexOf(':') + 1)..]);
                }

                // A connection-string value holding key/value pairs adds only its secret pairs
                // from AddSecretPairs, leaving hosts and database names unmasked.
                if (secretKey is not null && (!IsConnectionStringKey(secretKey)
                                              || !KeyValuePair().IsMatch(text)))
                {
                    secrets.Add(value.GetValue<string>());
                }

                break;
            }
        }

        private static bool IsConnectionStringKey(string key) =>
            key.Contains("connectionstring", StringComparison.OrdinalIgnoreCase)
            || key.Contains("connection_string", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Property names the object lists in an <c>encryptedFields</c> array (matched case-insensitively).
        /// Non-string entries and non-array fields are ignored.
        /// </summary>
        private static HashSet<string> EncryptedKeys(JsonObject obj)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, node) in obj)
            {
                if (name.Equals(EncryptedFieldsKey, StringComparison.OrdinalIgnoreCase)
                    && node is JsonArray fields)
                {
                    foreach (var field in fields)
                    {
                        if (field is JsonValue v && v.TryGetValue<string>(out var s))
                        {
                            set.Add(s);
                        }
                    }
                }
            }

            return set;
        }

        private static string MaskQuotedFragments(string text, List<string> candidates)
        {
            if (candidates.Count == 0)
            {
                return text;
            }

            var sb = new StringBuilder();
            var i = 0;
            while (i < text.Length)
            {
                var current = text[i];
                if (current is '"' or '\'')
                {
                    var closing = text.IndexOf(current, i + 1);
                    // An empty pair of quotes or an unmatched quote is copied as plain text.
                    if (closing > i + 1 && TryMaskSpan(text, i + 1, closing, candidates, out var replaced))
                    {
                        sb.Append(current).Append(replaced).Append(current);
                        // Scanning resumes after the closing quote, so masked spans are never
                        // rescanned.
                        i = closing + 1;
                        continue;
                    }
                }

                sb.Append(current);
                i++;
            }

            return sb.ToString();
        }

        private static bool TryMaskSpan(string text, int start, int end, List<string> candidates, out string replaced)
        {
            var span = text.AsSpan(start, end - start);
            var core = span.Trim(SpanPadding);
            replaced = string.Empty;
            // A span already reduced to the mask is left alone, so masking twice does not change
            // the output.
            if (core.IsEmpty || core.Equals(SecretNames.Mask.AsSpan(), StringComparison.Ordinal))
            {
                return false;
            }

            var value = core.ToString();
            // The span matches when it is a case-insensitive substring of any candidate, so quoted
            // pieces of a secret are masked too.
            if (!candidates.Any(candidate => candidate.Contains(value, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var offset = span.IndexOf(core);
            // Padding such as braces or whitespace around the core is kept, e.g. "{ abcd }"
            // becomes "{ ***** }".
            replaced = string.Concat(span[..offset], SecretNames.Mask.AsSpan(), span[(offset + core.Length)..]);
            return true;
        }

        private static IEnumerable<string> Pieces(string candidate)
        {
            // Pieces shorter than four characters are never used, so short fragments such as "on"
            // do not mask common text.
            List<string> pieces = [candidate, candidate.Trim(WrapperChars).Trim()];
            // Splitting on ';', '=', braces and quotes turns "Server=x;Password=hunter22" into its
            // individual values.
            pieces.AddRange(candidate.Split(FragmentSeparators).Select(p => p.Trim()));
            foreach (var piece in pieces)
            {
                if (piece.Length >= MinCandidatePieceLength)
                {
                    yield return piece;
                }
            }
        }

        /// <summary>
        /// A key/value pair: a key, an optional closing quote, a `=`/`:` separator, then a value - a
        /// `{…}` block, a quoted string, or a bare unquoted run.
        /// </summary>
        [GeneratedRegex(@"(?<key>[\w.\-]+)(?<sep>[""']?\s*[=:]\s*)(?<value>\{(?:[^}]|\}\})*\}|""[^""]*""|'[^']*'|[^;&,\s]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex KeyValuePair();
    }
}
