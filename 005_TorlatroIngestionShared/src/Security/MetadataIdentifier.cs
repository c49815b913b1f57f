using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Patterns for the five distinct identifier shapes that cross the serializer trust boundary.
/// </summary>
public static partial class MetadataIdentifier
{
    /// <summary>Plain keys: ASCII letters, digits and underscores, 1 to 128 characters.</summary>
    public static bool IsKey(string? value) => value is not null && KeyPattern().IsMatch(value);

    /// <summary>
    /// Annotation keys, deliberately looser than <see cref="IsKey"/>: on top of `IsKey`'s shape they
    /// may contain dots, spaces and hyphens, as long as at least one letter, digit or underscore is
    /// present, 1 to 128 characters.
    /// </summary>
    public static bool IsLooseKey(string? value) => value is not null && LooseKeyPattern().IsMatch(value);

    /// <summary>
    /// FQN segments: ASCII letters, digits, underscores, `#` and hyphens, 1 to 40 characters.
    /// </summary>
    public static bool IsIdent(string? value) => value is not null && IdentPattern().IsMatch(value);

    /// <summary>
    /// SQL column DataType: base type, optional parenthesized length/precision/max — `int`,
    /// `nchar(1)`, `nvarchar(50)`, `datetime`, `decimal(5, 2)`, `nvarchar(max)`.
    /// </summary>
    public static bool IsDatabaseDataType(string? value) => value is not null && DatabaseDataTypePattern().IsMatch(value);

    /// <summary>Tenant name from mashup metadata `...;Name=...;ClusterUri=...`.</summary>
    public static bool IsTenantName(string? value) => value is not null && TenantNamePattern().IsMatch(value);

    [GeneratedRegex("^[A-Za-z0-9_]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    /// <summary>
    /// The lookahead demands at least one letter, digit or underscore. So `...`, `- -` or a lone
    /// space are refused, while `a.b c-d` passes.
    /// </summary>
    [GeneratedRegex("^(?=.*[A-Za-z0-9_])[A-Za-z0-9_. \\-]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex LooseKeyPattern();

    /// <summary>
    /// Unlike IsKey, this pattern allows `#` and `-`, but it stops at 40 characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_#\\-]{1,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentPattern();

    [GeneratedRegex("^[A-Za-z0-9_\\-]{1,100}$", RegexOptions.CultureInvariant)]
    private static partial Regex TenantNamePattern();

    /// <summary>
    /// IgnoreCase lets MAX and max both through. The base type is 1 to 30 characters and starts
    /// with a letter. `decimal(5, 2)` and `decimal(5,2)` match; `decimal(5,  2)` and
    /// `nvarchar(12345)` do not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]{0,29}(\\((MAX|\\d{1,4}(, ?\\d{1,4})?)\\))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DatabaseDataTypePattern();
}
