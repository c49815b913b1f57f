using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A query position axis entry (rows / columns / free characteristics /
    /// KPIs): characteristic or key figure at position N.</summary>
    public sealed class SapBwQueryField : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Rows / Columns / Free / KPI.</summary>
        public string Axis { get; init; }
        /// <summary>The characteristic / key-figure name on that axis.</summary>
        public string TechnicalName { get; init; }
        public string TextShort { get; init; }
        public string TextMedium { get; init; }
        public string TextLong { get; init; }
        /// <summary>
        /// Nullable position on the axis; null when it is not known.
        /// </summary>
        public int? OrdinalPosition { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Positional row; the three text lengths come before OrdinalPosition.
            return new object[]
            {
                UniqueId, ParentKey, Name, Description, Axis, TechnicalName,
                TextShort, TextMedium, TextLong, OrdinalPosition, WebUrl
            };
        }
    }
}
