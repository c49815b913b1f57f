using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>An InfoObject row — characteristic / key figure / time
    /// characteristic / unit (IOBJTP); metadata only, no business data read.</summary>
    public sealed class SapBwInfoObject : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>RSDIOBJ.IOBJTP: CHA, KYF, TCH, UNI.</summary>
        public string IobjType { get; init; }
        /// <summary>Data type (CHAR, NUMC, DEC …).</summary>
        public string DataType { get; init; }
        /// <summary>Data length.</summary>
        public int? DataLength { get; init; }
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        public object[] ToRow()
        {
            // Nine positional columns; DataLength may be null.
            return new object[] { UniqueId, ParentKey, Name, Description, IobjType, DataType, DataLength, ObjectVersion, WebUrl };
        }
    }
}
