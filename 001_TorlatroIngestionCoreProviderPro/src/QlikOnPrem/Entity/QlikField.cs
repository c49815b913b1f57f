using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a table field. UniqueId joins app, table and name with hyphens, for example
/// "a1-Orders-Id".
/// </summary>
public class QlikField : IRowable
{
    public string? AppId { get; set; }
    public string? TableName { get; set; }
    public string? Name { get; set; }
    public bool IsKey { get; set; }
    public bool IsNumeric { get; set; }
    public int RowCount { get; set; }

    /// <summary>Distinct value count for this field.</summary>
    public int DistinctValues { get; set; }

    /// <summary>Whether the field holds duplicate values.</summary>
    public bool? HasDuplicates { get; set; } = false;

    /// <summary>Non-null tally.</summary>
    public int? NonNulls { get; set; } = 0;

    /// <summary>Per-field information density.</summary>
    public double? InformationDensity { get; set; } = 1.0;

    /// <summary>Subset ratio of the field.</summary>
    public double? SubsetRatio { get; set; } = 1.0;

    public List<string> Tags { get; set; } = [];

    /// <summary>Stamped by API builders so the source cross-walk enrichment can match this column to its source counterpart without re-deriving the normalized key.</summary>
    public string? SourceCrosswalkKey { get; set; }

    public string UniqueId => $"{AppId}-{TableName}-{Name}";

    /// <summary>Reference back to the owning table's unique id, distinct from <see cref="SourceCrosswalkKey"/>.</summary>
    public string TableUniqueId => QlikTable.BuildUniqueId(AppId, TableName);

    /// <summary>
    /// Column order is the row contract. Tags are joined with commas, so an empty list writes an
    /// empty string.
    /// </summary>
    public object?[] ToRow() => [
        UniqueId,
        AppId,
        TableName,
        QlikNames.NameOr(Name, UniqueId),
        QlikRowValues.YesNo(IsKey),
        QlikRowValues.YesNo(IsNumeric),
        QlikRowValues.YesNo(HasDuplicates),
        RowCount,
        DistinctValues,
        NonNulls,
        InformationDensity,
        SubsetRatio,
        string.Join(",", Tags),
        SourceCrosswalkKey,
        TableUniqueId,
    ];
}
