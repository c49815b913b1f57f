using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// An include/exclude pattern pair: a database or table survives the scan only if it
/// matches the include pattern (blank = everything) and does not match the exclude
/// pattern (blank = nothing), both case-insensitive, over the unqualified name.
///
/// Every kept and dropped name is counted, so a filter doing nothing can be told apart
/// from a metastore with nothing matching.
internal sealed class HiveNameFilter
{
    private const RegexOptions Options =
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private const int MaxPatternLength = 2000;

    private enum Verdict
    {
        Kept,
        DroppedByInclude,
        DroppedByExclude
    }

    private readonly Regex? _include;
    private readonly Regex? _exclude;

    private HiveNameFilter(string what, string includeSetting, string? includePattern,
        string excludeSetting, string? excludePattern)
    {
        What = what;
        IncludeSetting = includeSetting;
        ExcludeSetting = excludeSetting;
        // A whitespace-only pattern counts as blank. Without this it would compile and match
        // almost nothing, and every name would be dropped.
        IncludePattern = string.IsNullOrWhiteSpace(includePattern) ? null : includePattern;
        ExcludePattern = string.IsNullOrWhiteSpace(excludePattern) ? null : excludePattern;
        _include = IncludePattern is null ? null : Compile(includeSetting, IncludePattern);
        _exclude = ExcludePattern is null ? null : Compile(excludeSetting, ExcludePattern);
    }

    /// "databases" or "tables and views".
    public string What { get; }

    public string IncludeSetting { get; }
    public string ExcludeSetting { get; }

    /// Null when the include setting is blank, so everything is scanned.
    public string? IncludePattern { get; }

    public string? ExcludePattern { get; }

    /// <summary>
    /// False when both patterns are blank. In that case Keep still counts every name as seen and
    /// kept.
    /// </summary>
    public bool IsActive => _include is not null || _exclude is not null;

    public static HiveNameFilter ForDatabases(HiveSettings settings) => new(
        "databases", "DatabaseFilterRegexp", settings.DatabaseFilterRegexp,
        "DatabaseExcludeRegexp", settings.DatabaseExcludeRegexp);

    public static HiveNameFilter ForTables(HiveSettings settings) => new(
        "tables and views", "TableFilterRegexp", settings.TableFilterRegexp,
        "TableExcludeRegexp", settings.TableExcludeRegexp);

    public int Seen { get; private set; }

    public int DroppedByInclude { get; private set; }

    public int DroppedByExclude { get; private set; }

    /// <summary>
    /// Derived from the counts, so it always equals Seen minus both drops. For example, 17 seen, 3
    /// and 1 dropped gives 13 kept.
    /// </summary>
    public int Kept => Seen - DroppedByInclude - DroppedByExclude;

    public bool DroppedAny => DroppedByInclude + DroppedByExclude > 0;

    /// One metastore name: counted, and judged.
    public bool Keep(string name)
    {
        // Counted before judging, so a name whose match times out is counted as seen even though
        // the exception stops the scan.
        Seen += 1;
        switch (Judge(name))
        {
            case Verdict.DroppedByInclude:
                DroppedByInclude += 1;
                return false;
            case Verdict.DroppedByExclude:
                DroppedByExclude += 1;
                return false;
            default:
                return true;
        }
    }

    /// The same verdict, without touching the counts.
    public bool WouldKeep(string name) => Judge(name) == Verdict.Kept;

    private Verdict Judge(string name)
    {
        // Include is checked first. A name failing both patterns is counted only under
        // DroppedByInclude, so the two drop counts never overlap.
        if (_include is not null && !IsMatch(_include, IncludeSetting, name))
        {
            return Verdict.DroppedByInclude;
        }

        if (_exclude is not null && IsMatch(_exclude, ExcludeSetting, name))
        {
            return Verdict.DroppedByExclude;
        }

        return Verdict.Kept;
    }

    /// "DatabaseFilterRegexp 'sales.*' dropped 3, DatabaseExcludeRegexp 'tmp' dropped 1
    /// of 17 databases".
    public string Describe()
    {
        var parts = new List<string>();
        if (IncludePattern is not null)
        {
            parts.Add($"{IncludeSetting} '{IncludePattern}' dropped {DroppedByInclude}");
        }

        if (ExcludePattern is not null)
        {
            parts.Add($"{ExcludeSetting} '{ExcludePattern}' dropped {DroppedByExclude}");
        }

        // With no pattern set, parts is empty and the text starts with " of N".
        return $"{string.Join(", ", parts)} of {Seen} {What}";
    }

    /// An unusable pattern stops the scan before the first metastore call.
    private static Regex Compile(string setting, string pattern)
    {
        // The length is checked before compiling, so an oversized pattern is never handed to the
        // regex engine.
        if (pattern.Length > MaxPatternLength)
        {
            throw new HiveException($"Setting '{setting}' is longer than {MaxPatternLength} " +
                "characters. The scan stopped and the catalog was left unchanged.", null);
        }

        try
        {
            // These flags match Options above; both patterns are compiled with the same flags.
            return TenantPattern.Compile(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (ArgumentException ex)
        {
            throw new HiveException($"Setting '{setting}' is not a valid regular expression ('{pattern}'): " +
                $"{ex.Message} The scan stopped and the catalog was left unchanged.", ex);
        }
    }

    /// A match that times out is reported as a refusal naming the setting.
    private static bool IsMatch(Regex regex, string setting, string name)
    {
        try
        {
            return regex.IsMatch(name);
        }
        catch (RegexMatchTimeoutException ex)
        {
            throw new HiveException($"Setting '{setting}': {TenantPattern.DescribeTimeout(ex)}", ex);
        }
    }
}
