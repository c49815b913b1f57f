using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torlatro.Ingestion.Shared.Logging
{
    /// <summary>
    /// Replaces the VALUE of every secret property (per <see cref="SecretNames"/>, nested arbitrarily) with the
    /// mask, leaving names and structure intact, then re-serializes the document indented.
    /// </summary>
    public static class SecretJsonMasker
    {
        /// <summary>Indented JSON of the masked document; unparseable input yields a placeholder that
        /// reports only the length (never the raw text, which may itself hold a secret).</summary>
        public static string MaskSecrets(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            try
            {
                var node = JsonNode.Parse(json);
                Mask(node);
                // JSON literal null parses to a null node, which is rendered as "null".
                return node?.ToJsonString(Indented) ?? "null";
            }
            catch (Exception)
            {
                return $"[unparseable JSON, {json.Length} chars]";
            }
        }

        private static void Mask(JsonNode node)
        {
            switch (node)
            {
                case JsonObject obj:
                // Names are copied first because assigning obj[name] while enumerating the object
                // would invalidate the enumeration.
                foreach (var name in obj.Select(x => x.Key).ToList())
                {
                    if (SecretNames.IsSecret(name))
                    {
                        // A secret property is replaced whole, so an object or array under a
                        // secret name is not recursed into.
                        obj[name] = JsonValue.Create(SecretNames.Mask);
                    }
                    else
                    {
                        Mask(obj[name]);
                    }
                }

                break;
                case JsonArray arr:
                foreach (var item in arr)
                {
                    Mask(item);
                }

                break;
            }
        }

        private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    }
}
