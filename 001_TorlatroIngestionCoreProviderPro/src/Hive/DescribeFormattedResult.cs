using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// The parsed outcome of a single Hive
/// <c>DESCRIBE [FORMATTED | EXTENDED] &lt;table&gt;</c> call.
/// <para>
/// Sections: the column block before the first <c>#</c> marker holds the
/// <see cref="Columns"/>; <c>#&nbsp;Partition&nbsp;Information</c> the
/// <see cref="PartitionColumns"/>; <c>#&nbsp;Detailed&nbsp;Table/Partition&nbsp;Information</c>,
/// <c>#&nbsp;Storage&nbsp;Information</c> and the view / materialized-view blocks
/// feed the key/value metadata below.
/// </para>
/// </summary>
public sealed class DescribeFormattedResult
{
    /// <summary>Number of rows the describe returned.</summary>
    public int RowCount { get; set; }

    /// <summary>Regular columns, in DDL order.</summary>
    public List<HiveColumn> Columns { get; } = new();

    /// <summary><c>PARTITIONED BY</c> columns; empty for unpartitioned tables.</summary>
    public List<HiveColumn> PartitionColumns { get; } = new();

    /// <summary>
    /// <c>Detailed Table Information</c> key/values (<c>Table Type</c>, <c>CreateTime</c>,
    /// <c>Owner</c>, ...).
    /// </summary>
    public Dictionary<string, string> Detailed { get; } = new(StringComparer.Ordinal);

    /// <summary><c>Storage Information</c> key/values (<c>Location</c>, <c>InputFormat</c>, ...).</summary>
    public Dictionary<string, string> Storage { get; } = new(StringComparer.Ordinal);

    /// <summary>The <c>Table Parameters:</c> / <c>Partition Parameters:</c> map (values passed through redaction).</summary>
    public Dictionary<string, string> TableParams { get; } = new(StringComparer.Ordinal);

    /// <summary>The <c>Storage Desc Params:</c> map (delimiters, SerDe settings, ...).</summary>
    public Dictionary<string, string> StorageParams { get; } = new(StringComparer.Ordinal);

    /// <summary>View / materialized-view key/values (<c>Original Text</c>, <c>Expanded Text</c>, ...), SQL rows multi-line joined.</summary>
    public Dictionary<string, string> ViewInfo { get; } = new(StringComparer.Ordinal);

    /// <summary>Source tables of a materialized view.</summary>
    public List<string> MvSources { get; } = new();

    /// <summary>
    /// Unrecognised section markers, captured for diagnostics.
    /// </summary>
    public List<string> UnknownSections { get; } = new();

    /// <summary>
    /// <c>Table Type</c> from the detailed section (<c>MANAGED_TABLE</c>,
    /// <c>EXTERNAL_TABLE</c>, <c>VIRTUAL_VIEW</c>, <c>MATERIALIZED_VIEW</c>), or <c>null</c>.
    /// </summary>
    public string? TableType => Detailed.GetValueOrDefault("Table Type");

    /// <summary>A detailed-table-information value by its key (e.g. <c>CreateTime</c>).</summary>
    public string? Detail(string key) => Detailed.GetValueOrDefault(key);

    /// <summary>A storage-information value by its key (e.g. <c>InputFormat</c>).</summary>
    public string? Store(string key) => Storage.GetValueOrDefault(key);

    /// <summary>A table parameter by key (e.g. <c>bucketing_version</c>).</summary>
    public string? Param(string key) => TableParams.GetValueOrDefault(key);

    /// <summary>One column row: name, type and comment (both latter optional).</summary>
    /// <param name="Name">Column name, verbatim.</param>
    /// <param name="DataType">Declared type; <c>null</c> when empty.</param>
    /// <param name="Comment">Column comment after unescaping; <c>null</c> when empty.</param>
    public sealed record HiveColumn(string Name, string? DataType, string? Comment);
}
