using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A Data Transfer Process (RSBKDTP) moving data from a source object
    /// to a target InfoProvider.</summary>
    public sealed class SapBwDtp : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Type of the source object.</summary>
        public string SourceType { get; init; }
        /// <summary>Name of the source object.</summary>
        public string SourceName { get; init; }
        /// <summary>Type of the target object.</summary>
        public string TargetType { get; init; }
        /// <summary>Name of the target object.</summary>
        public string TargetName { get; init; }
        /// <summary>Extraction mode (full / delta).</summary>
        public string ExtractionMode { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Source columns come before target columns; the server maps values purely by index.
            return new object[] { UniqueId, ParentKey, Name, Description, SourceType, SourceName, TargetType, TargetName, ExtractionMode, WebUrl };
        }
    }
}
