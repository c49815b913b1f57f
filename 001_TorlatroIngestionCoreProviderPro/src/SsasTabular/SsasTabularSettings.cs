/*
 * Holds the SSAS Tabular database filters and permission level read from JSON, with the two
 * allowed permission levels defined as smart-enum instances.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.SsasTabular
{
    public class SsasTabularSettings : ISetting<SsasTabularSettings>
    {
        /// <summary>
        /// The converter lets each list be given as one separated string; a list that is never set
        /// stays empty rather than null.
        /// </summary>
        [JsonConverter(typeof(SeparatedStringToArrayConverter))]
        public IReadOnlyCollection<string> IncludedDatabases { get; init; } = Array.Empty<string>();
        [JsonConverter(typeof(SeparatedStringToArrayConverter))]
        public IReadOnlyCollection<string> ExcludedDatabases { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Kept as plain text and compared in the provider with string equality against the Name of
        /// the level instances, so the match is case-sensitive.
        /// </summary>
        public string PermissionLevel
        {
            get; set;
        } = SsasTabularPermissionLevel.Server.Name;


        public SsasTabularSettings()
        {

        }

        public static SsasTabularSettings Default { get; } = new SsasTabularSettings();
    }

    public sealed class SsasTabularPermissionLevel : Shared.Common.SmartEnum<SsasTabularPermissionLevel>
    {
        /// <summary>
        /// Takes id first but passes value first to the base constructor.
        /// </summary>
        public SsasTabularPermissionLevel(int id, string value) : base(value, id)
        {
        }

        public static readonly SsasTabularPermissionLevel Server = new SsasTabularPermissionLevel(0, "server");
        public static readonly SsasTabularPermissionLevel Database = new SsasTabularPermissionLevel(1, "database");
    }
}
