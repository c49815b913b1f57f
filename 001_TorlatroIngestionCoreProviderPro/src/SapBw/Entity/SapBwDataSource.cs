using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A DataSource (ODP / BW extraction DataSource or application-specific
    /// DataSource) feeding an InfoSource.</summary>
    public sealed class SapBwDataSource : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Source system of the DataSource.</summary>
        public string SourceSystem { get; init; }
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Values are emitted by position; keep this order aligned with the table definition.
            return new object[] { UniqueId, ParentKey, Name, Description, SourceSystem, ObjectVersion, WebUrl };
        }
    }
}
