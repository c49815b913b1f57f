/*
 * Describes one InfoCube as init-only strings and flattens it into a seven-value row in declared
 * order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity
{
    /// <summary>A classic InfoCube (RSDCUBE) with its cube type.</summary>
    public sealed class SapBwInfoCube : IRowable
    {
        public string UniqueId { get; init; }
        public string ParentKey { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>Cube type (standard, non-cumulative, …).</summary>
        public string CubeType { get; init; }
        public string ObjectVersion { get; init; }
        public string WebUrl { get; init; }

        /// <summary>
        /// CubeType is fifth, after Description; unset properties stay null in the array, so the
        /// row length is always seven.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { UniqueId, ParentKey, Name, Description, CubeType, ObjectVersion, WebUrl };
        }
    }
}
