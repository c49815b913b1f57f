/*
 * Builds and bounds key strings for Milvus objects. Key joins the segments with "|", adds a "#"
 * marker and the kind's short suffix, then passes the result through FitKey. Segments renames
 * names that clash when lowercased, and Cap truncates names to NameMax. PyStringComparer orders
 * strings by Unicode code point.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

internal sealed class PyStringComparer : IComparer<string>
{
    public static readonly PyStringComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        // Walking runes compares whole code points, not UTF-16 units, so a surrogate pair is
        // compared as one value.
        var runesX = x.EnumerateRunes();
        var runesY = y.EnumerateRunes();
        while (true)
        {
            bool hasX = runesX.MoveNext();
            bool hasY = runesY.MoveNext();
            if (!hasX || !hasY)
            {
                // When one string runs out first, it sorts lower, so "a" comes before "ab".
                if (hasX == hasY) return 0;
                return hasX ? 1 : -1;
            }

            int compare = runesX.Current.Value.CompareTo(runesY.Current.Value);
            if (compare != 0) return compare;
        }
    }
}

internal static class MilvusKeys
{
    public const int NameMax = 200;
    public const int KeyMax = 850;
    private const int KeyKeep = 817;
    private const string Sep = "|";

    public static readonly IReadOnlyDictionary<string, string> Suffix =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["database"] = "db",
            ["collection"] = "cl",
            ["field"] = "fl",
            ["partition"] = "pt",
            ["index"] = "ix",
        };

    public static string Md5Hex(string text)
        => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    public static string FitKey(string key)
    {
        if (key.Length <= KeyKeep)
        {
            return key;
        }

        // Stepping back one character avoids splitting a surrogate pair. A key over 817 characters
        // becomes at most 817 + 1 + 32 = 850 characters, which is KeyMax.
        int cut = char.IsHighSurrogate(key[KeyKeep - 1])
            ? KeyKeep - 1
            : KeyKeep;
        return key[..cut] + Sep + Md5Hex(key);
    }

    public static string Key(string kind, params string[] segments)
        => FitKey(string.Join(Sep, segments) + Sep + "#" + Sep + Suffix[kind]);

    public static IReadOnlyDictionary<string, string> Segments(IReadOnlyList<string> names)
    {
        var byLower = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            string lower = name.ToLowerInvariant();
            byLower[lower] = byLower.GetValueOrDefault(lower) + 1;
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            string lower = name.ToLowerInvariant();
            // Only a name that shares its lowercase form with another name and is not itself
            // lowercase gets tagged. For "Id" and "id", "id" stays the same and "Id" gains "~"
            // plus 8 hex digits.
            result[name] = byLower[lower] > 1 && !string.Equals(name, lower, StringComparison.Ordinal)
                ? name + "~" + Md5Hex(name)[..8]
                : name;
        }

        return result;
    }

    /// <summary>
    /// Values that are not strings pass through unchanged.
    /// </summary>
    public static object? Cap(object? name)
        => name is string text ? Cap(text) : name;

    public static string Cap(string name)
    {
        if (name.Length <= NameMax)
        {
            return name;
        }

        // Same surrogate guard, so a capped name may be 199 characters long.
        int cut = char.IsHighSurrogate(name[NameMax - 1])
            ? NameMax - 1
            : NameMax;
        return name[..cut];
    }
}
