using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for an app table. UniqueId is just AppId and TableName joined by a hyphen, so "a1" and
/// "Orders" give "a1-Orders", and a null part becomes an empty string.
/// </summary>
public class QlikTable : IRowable
{
    public string? AppId { get; set; }
    public string? TableName { get; set; }
    public int RowCount { get; set; }
    /// <summary>Number of fields reported by the engine, kept alongside <c>Fields.Count</c>.</summary>
    public int FieldCount { get; set; }
    /// <summary>True for the per-app bucket that collects fields with no real table association.</summary>
    public bool IsSynthetic { get; set; }

    /// <summary>Database-level lineage for this table.</summary>
    public string? ConnectorName { get; set; }
    public string? DatabaseName { get; set; }
    public string? SourceSchema { get; set; }
    /// <summary>Stamped by API builders so the source cross-walk enrichment can match this table back to its source objects without re-deriving the normalized key.</summary>
    public string? SourceCrosswalkKey { get; set; }

    public List<QlikField> Fields { get; set; }

    /// <summary>
    /// QlikField.TableUniqueId calls the same builder, so fields and tables always agree on this
    /// key.
    /// </summary>
    public string UniqueId => BuildUniqueId(AppId, TableName);

    /// <summary>
    /// One-line static wrapper for the app/table concatenation. Used by handlers
    /// to populate the table unique identifier and by builders to emit a matching
    /// physical <c>uniqueId</c>.
    /// </summary>
    public static string BuildUniqueId(string? appId, string? tableName) => appId + "-" + tableName;

    /// <summary>
    /// Column order is the row contract. IsSynthetic is written through YesNo rather than as a raw
    /// bool.
    /// </summary>
    public object?[] ToRow() => [UniqueId, AppId, QlikNames.NameOr(TableName, UniqueId), RowCount, FieldCount, QlikRowValues.YesNo(IsSynthetic), ConnectorName, DatabaseName, SourceSchema, SourceCrosswalkKey];
}
