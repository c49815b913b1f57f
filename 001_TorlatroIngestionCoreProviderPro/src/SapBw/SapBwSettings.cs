using System.ComponentModel;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw
{
    /// <summary>
    /// Extraction tuning for the SAP BW / BW4HANA provider: which repository
    /// object versions are in scope, whether lineage is scanned, and the batch
    /// size used for ingestion.
    /// </summary>
    public sealed class SapBwSettings
    {
        /// <summary>
        /// Shared instance with every property at its declared default.
        /// </summary>
        public static readonly SapBwSettings Default = new SapBwSettings();

        /// <summary>Only active repository objects (OBJVERS = 'A'). Default true.</summary>
        [DefaultValue(true)]
        public bool ObjversFilterActiveOnly { get; init; } = true;

        /// <summary>Scan the dependency tables to emit InfoProvider/ADSO dependency +
        /// query lineage relations. Default true.</summary>
        [DefaultValue(true)]
        public bool ScanLineage { get; init; } = true;

        /// <summary>Batch size the server uses when ingesting the JsonLite output.</summary>
        [DefaultValue(5000)]
        public int BatchSize { get; init; } = 5000;
    }
}
