using System.Net.Sockets;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Common;
namespace Torlatro.Ingestion.Shared.Security;
/// <summary>
/// There are no explicit values, so Regex is 0 and an unset kind reads as Regex.
/// </summary>
public enum TenantPatternKind
{
    Regex,
    SqlLike,
    Glob,
    Lenient,
    OwnershipFilter,
    PowerBiWorkspaceExpression,
    Project,
    RegularExpression,
    StrictRegex,
    TopicNameOrRegex,
    Wildcard
}

/// <summary>
/// Marks a settings property that holds a tenant-supplied pattern, and says how it is compiled.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class TenantPatternAttribute : Attribute
{
    public TenantPatternAttribute(TenantPatternKind kind)
    {
        Kind = kind;
    }

    public TenantPatternKind Kind { get; }
}

/// <summary>
/// Compiles tenant-supplied patterns with a match timeout, so a hostile pattern cannot stall the process.
/// </summary>
public static class TenantPattern
{
    private const string MatchTimeoutVariable = "REGEX_DEFAULT_MATCH_TIMEOUT";

    /// <summary>The match timeout of every pattern compiled here: REGEX_DEFAULT_MATCH_TIMEOUT, else two seconds.</summary>
    public static TimeSpan MatchTimeout { get; } = ReadMatchTimeout();

    public static Regex Compile(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options, MatchTimeout);

    /// <summary>A SQL LIKE expression: % is any run, _ is one character; the whole name must match.</summary>
    public static Regex CompileSqlLike(string pattern)
    {
        var body = Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".");
        return Compile($"^{body}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }

    /// <summary>A glob: * is any run, ? is one character; the whole name must match.</summary>
    public static Regex CompileGlob(string pattern, RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
    {
        var body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
        return Compile($"^{body}$", options);
    }

    /// <summary>
    /// Makes the match timeout the process default for every Regex; returns false when a Regex was
    /// built before this call, which fixes the default for the rest of the process.
    /// </summary>
    public static bool ApplyProcessDefaultMatchTimeout()
    {
        AppDomain.CurrentDomain.SetData(MatchTimeoutVariable, MatchTimeout);
        return new Regex(string.Empty).MatchTimeout == MatchTimeout;
    }

    public static string DescribeTimeout(RegexMatchTimeoutException exception) =>
        $"The pattern '{exception.Pattern}' took longer than {exception.MatchTimeout.TotalMilliseconds:0} ms to match and was stopped.";

    private static TimeSpan ReadMatchTimeout()
    {
        var raw = System.Environment.GetEnvironmentVariable(MatchTimeoutVariable);
        return TimeSpan.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var span) && span > TimeSpan.Zero && raw!.Contains(':')
            ? span
            : TimeSpan.FromSeconds(2);
    }
}
