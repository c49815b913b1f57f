using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A dependency between two repository objects (query -> InfoProvider,
    /// InfoSource inputs, ADSO lineage, process chain -> InfoSource/DataSource).
    /// Row order: FromObjectKey, ToObjectKey, DependencyType. UniqueId is
    /// "&lt;FromObjectKey&gt;__&lt;ToObjectKey&gt;".</summary>
    public sealed class SapBwRelation : IRowable
    {
        /// <summary>DataSource object-type keyword.</summary>
        public const string DataSource = "core_dataSource";

        public string FromObjectKey { get; init; }
        public string ToObjectKey { get; init; }
        public string DependencyType { get; init; }

        /// <summary>
        /// Computed from the two keys, so the same pair of objects with a different DependencyType
        /// gets the same UniqueId.
        /// </summary>
        public string UniqueId => FromObjectKey + "__" + ToObjectKey;

        public object[] ToRow()
        {
            // UniqueId is not part of the row; only the three relation columns are written.
            return new object[] { FromObjectKey, ToObjectKey, DependencyType };
        }
    }
}
