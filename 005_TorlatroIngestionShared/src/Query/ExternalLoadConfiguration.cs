/*
 * Configuration model for an external load: general run settings, an optional cloud endpoint, the
 * data source connection and the message types to query. The [Required] attributes take effect
 * only where DataAnnotations validation is run on the object. Nested classes carry defaults, so
 * omitted sections still yield usable values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Shared.Query
{
    public sealed class ExternalLoadConfiguration
    {
        [Required]
        public GeneralConfiguration General { get; set; }
        public IngestionCloudConfiguration IngestionCloud { get; set; }
        [Required]
        public IngestionDataSource DataSource { get; set; }
        [Required]
        public IReadOnlyCollection<MessageType> MessageTypes { get; set; } = Array.Empty<ExternalLoadConfiguration.MessageType>();

        public sealed class IngestionDataSource
        {
            [Required]
            public string ProviderKey { get; set; }
            public Guid? Uuid { get; set; }
            [Required]
            public IReadOnlyDictionary<string, object> Connection { get; set; }
            public IReadOnlyDictionary<string, object> Settings { get; set; }

            /// <summary>
            /// Format holds a format name and defaults to the Full format's name.
            /// </summary>
            public string Format { get; set; } = IngestionFormatType.Full.Name;
        }

        public sealed class MessageType
        {
            [Required]
            public string Key { get; set; }
            public string Query { get; set; }
            public Field[] Fields { get; set; }
            public IReadOnlyDictionary<string, object> Options { get; set; }
        }

        public sealed class IngestionCloudConfiguration
        {
            /// <summary>
            /// 1200 seconds, that is 20 minutes.
            /// </summary>
            public static TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1200);

            [Required]
            public string UrlAddress { get; set; }
            /// <summary>
            /// Nullable, so an explicit null overrides the 20-minute default.
            /// </summary>
            public TimeSpan? Timeout { get; set; } = DefaultTimeout;
            [Required]
            public string ApiToken { get; set; }
        }

        public sealed class GeneralConfiguration
        {
            [Required]
            public string WorkingFolder { get; set; }

            [Required]
            public bool ExtractOnly { get; set; }
            
            public string Cron { get; set; }
            
            public bool RunImmediately { get; set; }

            public bool CheckProviderVersion { get; set; }

            /// <summary>
            /// An omitted retention section still gives 15 days of logs and 5 kept run archives.
            /// </summary>
            public RetentionConfiguration Retention { get; set; } = new();
        }

        public sealed class RetentionConfiguration
        {
            public int LogRetentionDays { get; set; } = 15;

            public int KeepRunArchives { get; set; } = 5;
        }

        public sealed class Field
        {
            public string Key { get; set; }
            public string DatabaseDataType { get; set; }
        }
    }
}
