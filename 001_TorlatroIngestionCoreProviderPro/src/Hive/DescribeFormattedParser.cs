using System;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Parses the result table of a Hive <c>DESCRIBE FORMATTED</c> statement into a
/// <see cref="DescribeFormattedResult"/>. Rows are read as name, value and comment
/// cells; a missing cell counts as <c>null</c>, and classification runs over the
/// trimmed cells.
/// </summary>
public static class DescribeFormattedParser
{
    private const string TableParamsMarker = "Table Parameters:";

    private const string PartitionParamsMarker = "Partition Parameters:";

    private const string StorageParamsMarker = "Storage Desc Params:";

    /// <summary>Parses the rows of a describe result.</summary>
    public static DescribeFormattedResult Parse(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // The parser is a state machine: section says how rows are read, continuation is the open
        // parameter map, viewKey the last view key for multi-line SQL.
        var result = new DescribeFormattedResult { RowCount = rows.Count };
        var section = Section.Columns;
        Dictionary<string, string>? continuation = null;
        string? viewKey = null;

        foreach (var row in rows)
        {
            var rawName = Raw(row, 0);
            var rawValueCell = Raw(row, 1);
            var rawComment = Raw(row, 2);

            var kr = (rawName ?? string.Empty).Trim();
            var value = (rawValueCell ?? string.Empty).Trim();
            var comment = (rawComment ?? string.Empty).Trim();

            if (kr.StartsWith('#'))
            {
                // The "# col_name" header row leaves everything unchanged; an unknown
                // marker moves to a quarantined section rather than reading as column data.
                if (Sections.TryGetValue(kr, out var known))
                {
                    // A null mapping, the column header row, keeps the section and any open map.
                    if (known is not { } resolved)
                        continue;

                    // Changing section closes any open parameter map and view key.
                    section = resolved;
                }
                else
                {
                    result.UnknownSections.Add(kr);
                    // Rows under an unknown marker fall through to detail handling and land in
                    // Detailed, not Columns.
                    section = Section.Unknown;
                }

                continuation = null;
                viewKey = null;
                continue;
            }

            // A parameter map opens on its name line; its rows follow with an empty name cell.
            if (rawValueCell == null && (kr == TableParamsMarker || kr == PartitionParamsMarker))
            {
                continuation = result.TableParams;
                continue;
            }

            if (rawValueCell == null && kr == StorageParamsMarker)
            {
                continuation = result.StorageParams;
                continue;
            }

            // A blank row closes any open parameter map.
            if (kr.Length == 0 && value.Length == 0 && comment.Length == 0)
            {
                continuation = null;
                continue;
            }

            if (section is Section.Columns or Section.PartitionColumns)
            {
                // Rows with an empty name, such as parameter rows, are skipped inside column
                // sections.
                if (kr.Length == 0)
                    continue;

                var column = new DescribeFormattedResult.HiveColumn(
                    kr,
                    HiveText.NullIfEmpty(value),
                    HiveText.NullIfEmpty(HiveText.UnescapeHive(comment)));
                (section == Section.Columns ? result.Columns : result.PartitionColumns).Add(column);
                continue;
            }

            if (section == Section.MvSources)
            {
                // "Table name" is the header row of the source list.
                if (kr.Length > 0 && kr != "Table name")
                    result.MvSources.Add(kr);
                continue;
            }

            if (section == Section.View)
            {
                if (kr.Length > 0)
                {
                    // View keys drop trailing spaces and colons; known keys map to their aliases.
                    var key = kr.TrimEnd(' ', ':');
                    key = ViewKeyAliases.GetValueOrDefault(key, key);
                    // A repeated key overwrites the earlier value.
                    result.ViewInfo[key] = rawValueCell?.Trim() ?? string.Empty;
                    viewKey = key;
                }
                else if (viewKey != null && rawComment != null)
                {
                    // Continuation rows of a multi-line SQL body are appended to the last view key.
                    result.ViewInfo[viewKey] = result.ViewInfo[viewKey] + "\n" + rawComment.TrimEnd();
                }

                continue;
            }

            // Rows of an open parameter map carry the key in the value cell
            // and the value in the comment cell.
            if (continuation != null && kr.Length == 0 && value.Length > 0)
            {
                // Duplicates overwrite, so the last row for a key wins.
                continuation[value] = HiveText.RedactParam(value, comment.Length > 0 ? HiveText.UnescapeHive(comment) : string.Empty);
                continue;
            }

            if (kr.Length > 0 && rawValueCell != null)
            {
                // Example: "Location:" becomes key "Location".
                var key = kr.TrimEnd(' ', ':');
                var detailValue = HiveText.UnescapeHive(value);
                if (section == Section.Storage)
                    result.Storage[key] = detailValue;
                else
                    result.Detailed[key] = detailValue;
            }
            else if (kr.Length == 0 && value.Length > 0 && !result.TableParams.ContainsKey(value))
            {
                result.TableParams[value] = HiveText.RedactParam(value, comment.Length > 0 ? HiveText.UnescapeHive(comment) : string.Empty);
            }
        }

        return result;
    }

    /// <summary>A cell by index — <c>null</c> when the row carries fewer cells.</summary>
    private static string? Raw(IReadOnlyList<string> row, int index)
        => index < row.Count ? row[index] : null;

    /// <summary>
    /// Section markers, matched exactly after trimming, mapped to the section whose
    /// rows follow; <c>null</c> keeps the current section.
    /// </summary>
    private static readonly Dictionary<string, Section?> Sections = new(StringComparer.Ordinal)
    {
        ["# col_name"] = null,
        ["# Partition Information"] = Section.PartitionColumns,
        ["# Detailed Table Information"] = Section.Detailed,
        ["# Detailed Partition Information"] = Section.Detailed,
        ["# Storage Information"] = Section.Storage,
        ["# View Information"] = Section.View,
        ["# Materialized View Information"] = Section.View,
        ["# Materialized View Source table information"] = Section.MvSources,
        ["# Constraints"] = Section.Constraints,
    };

    /// <summary>
    /// Aliases for view keys.
    /// </summary>
    private static readonly Dictionary<string, string> ViewKeyAliases = new(StringComparer.Ordinal)
    {
        ["View Original Text"] = "Original Query",
        ["View Expanded Text"] = "Expanded Query",
        ["View Rewrite Enabled"] = "Rewrite Enabled",
    };

    private enum Section
    {
        Columns,
        PartitionColumns,
        Detailed,
        Storage,
        View,
        MvSources,
        Constraints,
        Unknown,
    }
}
