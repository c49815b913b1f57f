/*
 * Reads a YAML quality-check definition and extracts a qualifier, a column name, a reference
 * dataset and reference columns, plus a flag saying whether YAML loading succeeded. Parse loads
 * the first YAML document, then FirstCheck finds the first check mapping and FindReference walks
 * the whole tree for a valid_reference_data mapping. When no reference is found, a timed regex
 * over the raw text supplies one instead. IsPyStr, ScalarText and Truthy resolve plain scalars by
 * YAML 1.1 rules using the Nulls, Bools, IntRe and FloatRe tables, so unquoted values such as yes,
 * ~ or 1_000 count as non-strings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda
{
    /// <summary>
    /// YAML parsing for soda quality definitions – faithful port of
    /// QualityDefinitionParser, using YamlDotNet (which follows the YAML 1.2
    /// spec) in place of PyYAML's YAML 1.1 schema resolution.
    /// </summary>
    internal static class SodaDefinitionParser
    {
        /// <summary>Bound on definition size against resource-amplification input.</summary>
        private const int MaxDefinitionLength = 1_000_000;

        /// <summary>
        /// Input longer than MaxDefinitionLength is never YAML-loaded, so doc stays null, parsed
        /// stays false, and only the regex fallback can yield a reference; malformed YAML ends the
        /// same way.
        /// </summary>
        public static SodaDefinition Parse(string definition)
        {
            if (string.IsNullOrEmpty(definition))
            {
                return SodaDefinition.Empty;
            }

            YamlNode? doc = null;
            var parsed = false;
            if (definition.Length <= MaxDefinitionLength)
            {
                try
                {
                    var stream = new YamlStream();
                    stream.Load(new StringReader(definition));
                    // Only the first document is read; an empty stream leaves doc null while
                    // parsed is still set to true.
                    doc = stream.Documents.Count > 0 ? stream.Documents[0].RootNode : null;
                    parsed = true;
                }
                catch (YamlException)
                {
                    doc = null; // unparseable YAML → regex fallback below
                }
            }

            string? qualifier = null, columnName = null;
            var check = FirstCheck(doc);
            if (check is not null)
            {
                var body = check;
                // Example: checks: [{row_count: {qualifier: x}}] gives a one-key mapping whose
                // value is a mapping, so body becomes {qualifier: x}; a check with several keys,
                // or one key with a scalar value, is read as the body itself.
                if (body.Children.Count == 1)
                {
                    // outer mapping is {<metric>: {<check body>}}
                    if (body.Children.First().Value is YamlMappingNode inner)
                    {
                        body = inner;
                    }
                }
                // Qualifier keeps numeric and boolean text, so qualifier: 5 gives "5", while
                // qualifier: ~ gives null.
                qualifier = ScalarText(Child(body, "qualifier"));
                // Column is kept only when it resolves to a string: plain column: 1_000 or column:
                // yes is dropped, while column: '1_000' is kept.
                if (Child(body, "column") is YamlScalarNode col && IsPyStr(col))
                {
                    columnName = col.Value;
                }
            }

            string? referenceDataset = null, referenceColumns = null;
            // The search covers the whole document, not only the check found above, so a YAML
            // reference anywhere wins over the regex.
            var reference = FindReference(doc, 0);
            if (reference is not null)
            {
                referenceDataset = ScalarText(Child(reference, "dataset"));
                // A sequence is joined with commas and no spaces, so [id, region] becomes
                // "id,region" and a null item becomes empty text, so [id, ~] becomes "id,";
                // non-string plain scalars and mappings give null.
                referenceColumns = Child(reference, "column") switch
                {
                    YamlScalarNode s when IsPyStr(s) => s.Value,
                    YamlSequenceNode seq => string.Join(",", seq.Children.Select(n => ScalarText(n) ?? "")),
                    _ => null
                };
            }
            else
            {
                try
                {
                    // Example: "must exist in sales.customers ( id, region )" gives dataset
                    // "sales.customers" and columns "id, region" after Trim. The one-second
                    // timeout bounds the match; on timeout both values stay null.
                    var mustExistIn = MustExistIn.Match(definition);
                    if (mustExistIn.Success)
                    {
                        referenceDataset = mustExistIn.Groups[1].Value;
                        referenceColumns = mustExistIn.Groups[2].Value.Trim();
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // bounded-regex fail-open
                }
            }

            return new SodaDefinition(qualifier, columnName, referenceDataset, referenceColumns, parsed);
        }

        /// <summary>First mapping under checks or under each column (core_soda_dataset nesting).</summary>
        private static YamlMappingNode? FirstCheck(YamlNode? doc)
        {
            if (doc is not YamlMappingNode root)
            {
                return null;
            }
            // Top-level checks take precedence; non-mapping items such as bare strings are
            // skipped.
            if (Child(root, "checks") is YamlSequenceNode checks)
            {
                foreach (var item in checks.Children)
                {
                    if (item is YamlMappingNode m)
                    {
                        return m;
                    }
                }
            }
            // Consulted only when no top-level check mapping exists; columns are scanned in order
            // and the first mapping in any column's checks list is returned.
            if (Child(root, "columns") is YamlSequenceNode columns)
            {
                foreach (var col in columns.Children.OfType<YamlMappingNode>())
                {
                    if (Child(col, "checks") is YamlSequenceNode cchecks)
                    {
                        foreach (var item in cchecks.Children)
                        {
                            if (item is YamlMappingNode m)
                            {
                                return m;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>Depth-bounded recursive walk for a valid_reference_data mapping.</summary>
        private static YamlMappingNode? FindReference(YamlNode? node, int depth)
            => FindReference(node, depth, new Dictionary<YamlNode, int>(ReferenceEqualityComparer.Instance));

        /// <summary>
        /// The visited map, keyed by node identity, records the shallowest depth each node was
        /// reached at. Example: a shared node first walked at depth 5 is walked again when met at
        /// depth 2, but skipped when met at depth 6. With the 64-level cap this bounds work on
        /// alias-heavy documents.
        /// </summary>
        private static YamlMappingNode? FindReference(YamlNode? node, int depth, Dictionary<YamlNode, int> visited)
        {
            if (node is null || depth > 64)
            {
                return null;
            }
            // Shared (aliased) nodes are walked again only when reached at a shallower depth.
            if (visited.TryGetValue(node, out var seenDepth) && seenDepth <= depth)
            {
                return null;
            }
            visited[node] = depth;
            if (node is YamlMappingNode m)
            {
                // A valid_reference_data mapping counts only if its dataset is truthy; with
                // dataset: 0 or dataset: off it is passed over, and the loop below still descends
                // into it.
                if (Child(m, "valid_reference_data") is YamlMappingNode refData && Truthy(Child(refData, "dataset")))
                {
                    return refData;
                }
                foreach (var v in m.Children.Values)
                {
                    var hit = FindReference(v, depth + 1, visited);
                    if (hit is not null)
                    {
                        return hit;
                    }
                }
            }
            else if (node is YamlSequenceNode s)
            {
                foreach (var v in s.Children)
                {
                    var hit = FindReference(v, depth + 1, visited);
                    if (hit is not null)
                    {
                        return hit;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear scan returning the value of the first scalar key equal to key; non-scalar keys
        /// are skipped.
        /// </summary>
        private static YamlNode? Child(YamlMappingNode m, string key)
        {
            foreach (var (k, v) in m.Children)
            {
                if (k is YamlScalarNode s && s.Value == key)
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>Python str(value) of a scalar; non-scalars and plain nulls give null.</summary>
        private static string? ScalarText(YamlNode? n)
        {
            // Unlike IsPyStr, numbers and booleans keep their text here: plain 5 or yes returns
            // "5" or "yes"; only plain null spellings and non-scalars give null.
            if (n is not YamlScalarNode s || (IsPlain(s) && Nulls.Contains(s.Value ?? "")))
            {
                return null; // non-scalar → not a str; null → Python None
            }
            return s.Value; // a quoted null stays its text
        }

        /// <summary>
        /// Any is grouped with Plain, so scalars carrying no style information are resolved as
        /// unquoted.
        /// </summary>
        private static bool IsPlain(YamlScalarNode s) => s.Style is ScalarStyle.Plain or ScalarStyle.Any;

        /// <summary>
        /// PyYAML constructs quoted/display scalars as str; plain scalars are
        /// null/bool/int/float/str per YAML 1.1. YamlDotNet (YAML 1.2) would
        /// type them per the 1.2 core schema (e.g. 1_000 stays a string there).
        /// </summary>
        private static bool IsPyStr(YamlScalarNode s)
        {
            var tag = s.Tag;
            // Quoted and block scalars are strings whatever their content; a plain scalar counts
            // as a string here only with an explicit str tag.
            if (!IsPlain(s) || (!tag.IsEmpty && !tag.IsNonSpecific && tag.Value == "tag:yaml.org,2002:str"))
            {
                return true; // quoted, block scalar, or explicitly string-tagged
            }
            var v = s.Value ?? "";
            // Otherwise a plain scalar is a string only if it matches none of the null, bool, int
            // or float forms: plain 0x1F, 1.5 or off are not strings, plain abc is.
            return !Nulls.Contains(v) && !Bools.Contains(v) && !IntRe.IsMatch(v) && !FloatRe.IsMatch(v);
        }

        /// <summary>Python truthiness of a parsed YAML value.</summary>
        private static bool Truthy(YamlNode? n)
        {
            switch (n)
            {
                case YamlScalarNode s:
                    if (IsPyStr(s))
                    {
                        return !string.IsNullOrEmpty(s.Value); // str: non-empty
                    }
                    var v = s.Value ?? "";
                    if (Nulls.Contains(v))
                    {
                        return false;
                    }
                    if (Bools.Contains(v))
                    {
                        var low = v.ToLowerInvariant();
                        return low is "yes" or "true" or "on"; // yes/true/on → True
                    }
                    // Numeric plain scalars are judged by value after dropping underscores, so
                    // 1_000 is true and 0.0 is false; forms double.TryParse cannot read, such as
                    // hex or .inf, reach the final return true.
                    if (double.TryParse(v.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    {
                        return d != 0; // 0 / 0.0 are falsy
                    }
                    return true; // non-empty str
                case YamlSequenceNode seq:
                    return seq.Children.Count > 0;
                case YamlMappingNode map:
                    return map.Children.Count > 0;
                default:
                    return false; // null
            }
        }

        // YAML 1.1 plain-scalar resolution (yes/no/on/off are booleans in 1.1).
        private static readonly HashSet<string> Nulls = new(StringComparer.Ordinal) { "", "~", "null", "Null", "NULL" };
        /// <summary>
        /// Every spelling here is a non-string for IsPyStr; Truthy then treats the yes/true/on
        /// spellings as true and no/false/off as false.
        /// </summary>
        private static readonly HashSet<string> Bools = new(StringComparer.Ordinal)
        {
            "yes", "Yes", "YES", "no", "No", "NO",
            "true", "True", "TRUE", "false", "False", "FALSE",
            "on", "On", "ON", "off", "Off", "OFF"
        };
        /// <summary>
        /// Matches decimal with underscores, 0x hex, and octal with a leading 0 or 0o; 019 matches
        /// no branch and resolves as a string.
        /// </summary>
        private static readonly Regex IntRe = new(
            "^[-+]?(0|[1-9][0-9_]*|0x[0-9a-fA-F_]+|0o?[0-7_]+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A dot is required and an exponent needs an explicit sign, so 1.0e+3 is a float while
        /// 1.0e3 and 1e3 resolve as strings.
        /// </summary>
        private static readonly Regex FloatRe = new(
            "^[-+]?([0-9][0-9_]*)?\\.[0-9_]*([eE][-+][0-9]+)?$|" +
            "^[-+]?\\.(inf|Inf|INF)$|^\\.(nan|NaN|NAN)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 takes a dotted identifier and group 2 everything inside the first pair of
        /// parentheses.
        /// </summary>
        private static readonly Regex MustExistIn = new(
            @"must exist in\s+([\w.]+)\s*\(([^)]+)\)",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }
}
