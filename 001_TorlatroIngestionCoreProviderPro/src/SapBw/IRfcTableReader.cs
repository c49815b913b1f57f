using System.Data.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
///     Reads rows of an SAP table, optionally restricted by options and a row count. This only reads;
///     no SAP content is modified.
/// </summary>
public interface IRfcTableReader
{
    /// <summary>
    /// rowCount 0 means no row limit. options are passed through as filter lines, and each row maps
    /// a field name to its text value.
    /// </summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>> ReadTable(
        string table, IReadOnlyList<string> fields, IReadOnlyList<string>? options = null,
        int rowCount = 0);
}
