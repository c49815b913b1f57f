using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A transformation (RSTRAN) mapping a source object (InfoSource /
    /// InfoProvider) to a target InfoProvider.</summary>
    public sealed class SapBwTransformation : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Source object type (DataSource, InfoSource, CompositeProvider, ...).</summary>
        public string SourceType { get; init; }
        public string SourceName { get; init; }
        /// <summary>Target object type.</summary>
        public string TargetType { get; init; }
        public string TargetName { get; init; }
        /// <summary>RSTRAN.OBJVERS.</summary>
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Positional row; ObjectVersion sits between TargetName and WebUrl.
            return new object[] { UniqueId, ParentKey, Name, Description, SourceType, SourceName, TargetType, TargetName, ObjectVersion, WebUrl };
        }
    }
}
