/*
 * Query definition for one message type, with options supplied either as a dictionary or as raw
 * JSON text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Shared.Query
{
    public class IngestionQueryVm
    {
        public static readonly IReadOnlyDictionary<string, object> EmptyOptions = new Dictionary<string, object>();

        public int MessageVersionId { get; set; }
        public string MessageType { get; set; }
        public int ProcessingOrder { get; set; }
        public string Query { get; set; }

        /// <summary>
        /// Write-only. Null is treated as empty text, which deserializes to null and falls back to
        /// EmptyOptions before going through the Options setter.
        /// </summary>
        public string OptionsString
        {
            set
            {
                var options = JsonConvert.DeserializeObject<CaseInsensitiveDictionary<object>>(value ?? string.Empty);
                Options = options ?? EmptyOptions;
            }
        }

        /// <summary>
        /// Replace makes the JSON reader assign a new dictionary through the setter instead of
        /// populating the existing one.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public IReadOnlyDictionary<string, object> Options
        {
            get => _options;
            set => _options = new CaseInsensitiveDictionary<object>(value);
        }
        
        private IReadOnlyDictionary<string, object> _options = EmptyOptions;

        /// <summary>
        /// True only for a stored boolean true; a string "true" gives false.
        /// </summary>
        public bool IsScanMasterOnly()
        {
            return Options.TryGetValue("scanMasterOnly", out var scanMasterOnly)
                   && scanMasterOnly is bool typedScanMasterOnly
                   && typedScanMasterOnly;
        }
    }
}
