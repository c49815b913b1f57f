using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A column of a query/InfoProvider part — emitted per part
    /// (ADSO/View/Query definition) with its role.</summary>
    public sealed class SapBwField : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        /// <summary>Text of the underlying InfoObject.</summary>
        public string Description { get; init; }
        /// <summary>
        /// Nullable, so an unknown position is written as null rather than 0.
        /// </summary>
        public int? OrdinalPosition { get; init; }
        /// <summary>Field role — one of "key", "column", "time", "unit".</summary>
        public string FieldRole { get; init; }
        /// <summary>"true"/"false".</summary>
        public string IsKey { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // IsKey stays a string ("true"/"false") in the row, not a boolean.
            return new object[] { UniqueId, ParentKey, Name, Description, OrdinalPosition, FieldRole, IsKey, WebUrl };
        }
    }
}
